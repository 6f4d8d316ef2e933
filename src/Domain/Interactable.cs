/*
 * Models a tile-blocking object that units can use a limited number of times, with its settings
 * kept as string-keyed values. Interact spends a use, fires the OnInteract trigger, and
 * deactivates or removes the object once its uses run out. ApplyEffect then runs any configured
 * abilities, unit summon and loot for the interacting unit's player, and that player is told of
 * the interaction last.
 */
using System.Collections.Generic;
using System.Linq;
using Nest.Core.Domain;
using Nest.Core.Compliance;
using UntamedTactics.Overworld.Domain.GameDesign.Loot;
using Nest.Core.Domain.Data;

namespace UntamedTactics.Domain {
  public class Interactable : Placeable, IInteractable {

    public enum InteractableAttr {
      AbilityOnSelf,
      AbilityOnOwner,
      SummonedUnit,
      Loot,
      NumberOfUses,
      DestroyAfterUse,
      InteractCost,
      IsDialogue,
    }


    public bool DestroyAfterUse => ValueOf<bool>(InteractableAttr.DestroyAfterUse.ToString());
    public int NumberOfUses {
      get => ValueOf<int>(InteractableAttr.NumberOfUses.ToString());
      set => UpdateValue(InteractableAttr.NumberOfUses.ToString(), value);
    }
    public int InteractCost => ValueOf<int>(InteractableAttr.InteractCost.ToString());
    public ModVar<string> InteractableId = new ModVar<string>("none", "interactableid");

    public delegate void OnInteract(int id);

    /// <summary>
    /// By default the object has one use, is destroyed after that use and costs nothing;
    /// GenerateLootChest keeps these defaults and only adds the loot list.
    /// </summary>
    public Interactable(string interactableId, Context context = null) : base("Interactable", context) {
      IsActive = true;
      InteractableId.Value = interactableId;
      UpdateValue(InteractableAttr.DestroyAfterUse.ToString(), true);
      UpdateValue(InteractableAttr.NumberOfUses.ToString(), 1);
      UpdateValue(InteractableAttr.InteractCost.ToString(), 0);
    }

    public static Interactable GenerateLootChest(List<LootItem> lootItems, Context context = null) {
      Interactable interactable = new Interactable("LootChest", context);
      interactable.UpdateValue(InteractableAttr.Loot.ToString(), lootItems);
      return interactable;
    }

    public override bool BlocksTile => true;

    public Placeable Placeable => this;
    public bool IsActive { get; set; }

    public void Interact(Unit unit) {
      if (!IsActive) return;

      Owner = unit.Owner;


      NumberOfUses--;

      Trigger<OnInteract>(Id);
      // Only a count of exactly 0 ends the object. With the default of 1, the first use
      // deactivates it; a count starting at 0 or below goes negative and the object stays active.
      if (NumberOfUses == 0) {
        IsActive = false;
        if (DestroyAfterUse) {
          Tile.RemovePlaceable(this);
          Destroy();
        }
      }

      // Effects are applied even when the object was just removed and destroyed above, so its
      // final use still pays out.
      ApplyEffect(unit);

      (unit.Owner.Player as Player).Interact(this);

    }


    private void ApplyEffect(Unit unit) {
      Player player = unit.Owner.Player as Player;

      string abilityOnOwner = ValueOf<string>(InteractableAttr.AbilityOnOwner.ToString());
      if (!string.IsNullOrEmpty(abilityOnOwner)) {
        Ability ability = player.ObjectFactory.GenerateDefaultAbility(abilityOnOwner);
        ability.Owner = unit;
        ability.UseOnTile(unit.Tile);
      }

      string abilityOnSelf = ValueOf<string>(InteractableAttr.AbilityOnSelf.ToString());
      if (!string.IsNullOrEmpty(abilityOnSelf)) {
        Ability ability = player.ObjectFactory.GenerateDefaultAbility(abilityOnSelf);
        ability.Owner = unit;
        ability.UseOnTile(Tile);
      }

      string summonedUnit = ValueOf<string>(InteractableAttr.SummonedUnit.ToString());
      if (!string.IsNullOrEmpty(summonedUnit)) {
        // The summon goes on this tile if it has room, otherwise on the first neighbouring tile
        // with a free spot.
        Domain.Tile freeTile = Tile.HasFreeSpot ? Tile : Tile.AllNeighbours.FirstOrDefault(t => (t as Tile).HasFreeSpot) as Domain.Tile;
        if (freeTile == null) {
          // With no free tile the method returns here, so the loot step below is skipped too.
          return;
        }
        // A successful summon takes the object off its tile, whatever its remaining uses.
        Tile.RemovePlaceable(this);

        Unit minion = player.ObjectFactory.GenerateDefaultUnit(summonedUnit, freeTile, unit.Owner);
        if (minion is Minion summonedMinion) summonedMinion.DetermineHeroProximity();
        MainGameFlow.s_instance.AddNewUnitToOrder(minion);
      }


      List<LootItem> loot = ValueOf<List<LootItem>>(InteractableAttr.Loot.ToString());
      if (loot != null) {
        player.AddLoot(loot);
      }
    }
  }
}
