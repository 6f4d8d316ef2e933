using UntamedTactics.Overworld.Domain.SaveState;

namespace UntamedTactics
{
    /// <summary>
    /// Gives the battle setup the running session (scale factors and party).
    /// </summary>
    public interface ISessionController
    {
        Session CurrentSession { get; }
    }
}
