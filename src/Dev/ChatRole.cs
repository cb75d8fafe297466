namespace GrasshopperAI.Dev
{
    /// <summary>
    /// Who wrote a chat message; saved as its int value.
    /// </summary>
    public enum ChatRole
    {
        User,
        Assistant
    }
}
