namespace Server
{
    /// <summary> A question the robot asks the user while a BIT runs </summary>
    public class BITUserMessage
    {
        public int Bit_id;
        public string Message;
    }
}
