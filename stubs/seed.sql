-- Schema and data of the SQL Server stand-in (tds.py): the tables the server reads and the
-- stored procedure it calls.
CREATE TABLE Robot_models (Model_id INTEGER, Model_name TEXT);
INSERT INTO Robot_models VALUES (0, 'None'), (1, 'Garden 1'), (2, 'Garden 2'), (3, 'Garden 3');

CREATE TABLE BITs (Bit_id INTEGER, Bit_name TEXT, Robot_type INTEGER, Bit_type INTEGER, Test_type INTEGER);
INSERT INTO BITs VALUES (1, 'Drive motors', 3, 0, 1), (2, 'Mowing motor', 3, 0, 1), (3, 'Lift sensor', 3, 0, 2), (1, 'Drive motors', 1, 0, 1);

CREATE TABLE Tests (Test_id INTEGER, Test_name TEXT, Robot_type INTEGER, Bit_ids TEXT, Client_id INTEGER, Project_id INTEGER);
INSERT INTO Tests VALUES (100, 'Motors', 3, '1,2', 1, 1), (101, 'Sensors', 3, '3', 1, 1);

CREATE TABLE Software_versions (Robot_type INTEGER, Version INTEGER, Path TEXT);
INSERT INTO Software_versions VALUES (3, 12, 'RX/12'), (1, 9, 'RS/9');

CREATE TABLE Changed_tables (Table_name TEXT);

CREATE TABLE sys_procedures (name TEXT, body TEXT);
INSERT INTO sys_procedures VALUES ('Build_test',
  'DELETE FROM Tests WHERE Test_id = @Test_id; INSERT INTO Tests VALUES (@Test_id, @Test_name, @Robot_type, @Bit_ids, @Client_id, @Project_id)');

CREATE VIEW INFORMATION_SCHEMA_TABLES AS
  SELECT name AS TABLE_NAME, 'BASE TABLE' AS TABLE_TYPE FROM sqlite_master WHERE type = 'table' AND name <> 'sys_procedures';
CREATE VIEW INFORMATION_SCHEMA_ROUTINES AS
  SELECT name AS ROUTINE_NAME, 'PROCEDURE' AS ROUTINE_TYPE FROM sys_procedures;
