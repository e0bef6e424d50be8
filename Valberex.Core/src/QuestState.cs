namespace Valberex.Core
{
    /// <summary>
    /// Byte-coded quest progress states, running from None through TurnedIn.
    /// </summary>
    public enum QuestState : byte { None = 0, Active = 1, Completed = 2, TurnedIn = 3 }
}
