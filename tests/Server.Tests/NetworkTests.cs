using System.Linq;
using Server.Events;
using Xunit;

namespace Server.Tests
{
    public class NetworkTests
    {
        [Fact]
        public void Network_check_with_every_server_up_loads_the_tables()
        {
            ServerPropertiesEvent properties = null;
            System.Action<object> listener = e => { if (e is ServerPropertiesEvent p) properties = p; };
            Manager.Server_event += listener;
            bool connected = Manager.Check_network_connection();
            Manager.Server_event -= listener;
            Assert.True(connected, properties?.Message);
            Assert.Contains(Manager.Test_list, t => t.Test_id == 100 && t.Bits.Select(b => b.Bit_id).SequenceEqual(new[] { 1, 2 }));
            Assert.Contains(Manager.BIT_table, b => b.Bit_id == 3 && b.Robot_type == GlobalVariables.RobotType.RX_robot && b.Test_type == 2);
            Assert.Equal("Garden 2", GlobalVariables.Robot_models_table[2]);
            Assert.Contains("Build_test", Manager.Stored_procedures);
            Assert.Contains("Tests", Manager.User_defined_tables);
            Assert.Contains("SQL server connection test success.", properties.Message);
            Assert.Contains("Priority connection test success.", properties.Message);
        }
    }
}
