/*
 * Contract for a placed object that a unit uses and that can be switched active.
 */
namespace UntamedTactics.Domain
{
    public interface IInteractable
    {
        Placeable Placeable { get; }

        bool IsActive { get; set; }

        void Interact(Unit unit);
    }
}
