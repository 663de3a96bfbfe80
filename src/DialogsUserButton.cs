namespace Server
{
    /// <summary> The button a user answers a robot's question with </summary>
    public enum DialogsUserButton
    {
        None = 0,
        Yes = 1,
        No = 2,
        Ok = 3,
        Cancel = 4
    }
}
