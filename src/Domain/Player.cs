/*
 * Tracks one player's battle progress: win-condition flags and counters, a parley meter and a
 * queue of loot to hand out. Setup must run first, since the win checks, ShouldEscape and
 * EscapeTiles read the stored battle map and win condition. Kill, Escape, Interact and HeroDeath
 * update the counters and may set Won, and IsAlive reads the same counters. AddLoot queues items,
 * and LootHandler later drains the queue as a coroutine, asking for a sell-or-loot choice per
 * item. The meter methods raise UpdateParleyMeter through the actor's context on each change.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Nest.Containers.Grids.Model;
using Nest.Core.Domain;
using Nest.Core.Domain.Data;
using Nest.Core.Flows;
using Nest.Core.Logging;
using UntamedTactics.Generation;
using UntamedTactics.Overworld.Domain;
using UntamedTactics.Overworld.Domain.GameDesign;
using UntamedTactics.Overworld.Domain.GameDesign.Loot;
using UntamedTactics.Overworld.Domain.GameDesign.WorldSetup;
using UntamedTactics.PlayerActions;
using Logger = Nest.Core.Logging.Logger;

namespace UntamedTactics.Domain
{
    public class Player : Nest.Core.Domain.NestPlayer
    {
        public int ParleyUses;
        public int HeroSwitches;
        /// <summary>
        /// Snapshot taken by SetOriginalHeroesAmount; loot callbacks find heroes here by
        /// OverworldId, and IsAlive uses its count to tell whether the player began with heroes.
        /// </summary>
        public List<Hero> OriginalHeroes = new List<Hero>();

        /// <summary>
        /// These three lists are rebuilt from OwnedObjects on every access, so each read returns a
        /// new list.
        /// </summary>
        public List<Unit> Units => OwnedObjects.OfType<Unit>().ToList();
        public List<Hero> HeroesAlive => OwnedObjects.OfType<Hero>().Where(h => h.IsAlive).ToList();
        public List<Minion> MinionsAlive => OwnedObjects.OfType<Minion>().Where(h => h.IsAlive).ToList();

        public Hero SelectedHero{ get; private set; }
        public ObjectFactory ObjectFactory { get; private set; }
        public OverworldAPI OverworldApi { get; private set; }
        public List<BattleMap.Position> EscapeTiles => currentBattleMap.SelectedLayout.EscapeTiles;
        /// <summary>
        /// Escape asks for escape from the start, EscapeAfterInteract only after all target
        /// interactables are used, and Rescue only after the target NPC is reached.
        /// </summary>
        public bool ShouldEscape {
            get
            {
	            if (currentWinCondition == WinCondition.Escape) return true; 
	            if (currentWinCondition == WinCondition.EscapeAfterInteract && hasInteractedWithTarget) return true;
	            if (currentWinCondition == WinCondition.Rescue && hasRescuedNPC) return true;
	            return false;
            }
        }
        private WinCondition currentWinCondition;
        private BattleMap currentBattleMap;
        
        private readonly List<LootItem> lootCache = new List<LootItem>();

        private bool hasInteractedWithTarget;
        private bool hasRescuedNPC;
        private int escapedHeroesTotal;
        private int diedHeroesTotal;
        /// <summary>
        /// Counts every kill under any win condition, but only Survive compares it with a target.
        /// </summary>
        public int enemiesDefeatedTotal;
        public bool HasMissedRecently = false;

        /// <summary>
        /// Can grow past GlobalSettings.ParleyBarFillMax, because the last addition is not capped.
        /// </summary>
        public int ParleyBarFill = 0;
        public bool ParleyMeterActive = false;

        public Player(Context context, string name = "") : base(context, name)
        {
            
        }

        public void Setup(ObjectFactory objectFactory, OverworldAPI overworldApi, BattleMap currentMap, WinCondition winCondition)
        {
	        ObjectFactory = objectFactory;
	        OverworldApi = overworldApi;
	        currentBattleMap = currentMap;
	        currentWinCondition = winCondition;
        }
        
        /// <summary>
        /// The counter rises before the check, so with SurvivalRoundTarget 3 the third kill sets
        /// Won; later kills leave Won true.
        /// </summary>
        public void Kill(Unit u)
        {
	        enemiesDefeatedTotal++;
            Logger.Log($"[WinCon] Player killed unit {u.UniqueId}. WinCon {currentWinCondition} Target {currentBattleMap.SelectedLayout.TargetEnemy}", 1);

	        if (currentWinCondition == WinCondition.KillTarget || currentWinCondition == WinCondition.KillTargetAndSurvive)
	        {
		        if (u.UniqueId == currentBattleMap.SelectedLayout.TargetEnemy)
		        {
			        // Another unit of the target's owner sharing its UniqueId keeps the win
			        // back, so every copy of the target must be killed.
			        if (!((Player) u.Owner.Player).Units.Exists(o => o != u && o.UniqueId == u.UniqueId))
			        {
				        Won = true;
				        Logger.Log("[WinCon] Player won", 1);
			        }
		        }
	        }
	        else if (currentWinCondition == WinCondition.Survive)
	        {
		        if (enemiesDefeatedTotal >= currentBattleMap.SelectedLayout.SurvivalRoundTarget)
		        {
			        Won = true;
			        Logger.Log("[WinCon] Player won", 1);
		        }
	        }

        }

        /// <summary>
        /// Escape and EscapeAfterInteract need escapedHeroesTotal above 1, so the first escape
        /// never wins and the second can; Won is never cleared here.
        /// </summary>
        public void Escape(Unit u)
        {
	        Logger.Log($"[WinCon] Unit escaped {u.UniqueId}. Remaining heroes {HeroesAlive.Count}", 1);
            escapedHeroesTotal++;
            if (currentWinCondition == WinCondition.Escape && escapedHeroesTotal > 1)
            {
                Won = true;
                Logger.Log("[WinCon] Player won", 1);
            }

            if (currentWinCondition == WinCondition.Rescue && HeroesAlive.Count == 0 && hasRescuedNPC)
            {
	            Won = true;
	            Logger.Log("[WinCon] Player won", 1);
            }

            if (currentWinCondition == WinCondition.EscapeAfterInteract && escapedHeroesTotal > 1 && hasInteractedWithTarget)
            {
				Won = true;
				Logger.Log("[WinCon] Player won", 1);
            }            
        }

        public void Interact(Interactable interactable)
        {
	        Logger.Log($"[WinCon] Player interacted with {interactable.Name} {interactable}", 1);

	        // Only an interactable matching TargetInteractable counts; its Id string is removed
	        // from the layout's shared list. With ids "4" and "7", using 4 leaves "7" and nothing
	        // happens, and using 7 empties the list, sets the flag and activates the escape tiles;
	        // an already empty list activates on the first match.
	        if (currentWinCondition == WinCondition.EscapeAfterInteract && interactable.InteractableId == currentBattleMap.SelectedLayout.TargetInteractable)
	        {
		        if (currentBattleMap.SelectedLayout.targetInteractableIds.Contains(interactable.Id.ToString()))
		        {
			        currentBattleMap.SelectedLayout.targetInteractableIds.Remove(interactable.Id.ToString());
		        }

		        if (!currentBattleMap.SelectedLayout.targetInteractableIds.Any())
		        {
			        hasInteractedWithTarget = true;
			        BattleSetup.ActivateEscapeTiles(currentBattleMap.SelectedLayout.EscapeTiles);
		        }
	        }
	        
	        if (currentWinCondition == WinCondition.Rescue && interactable.InteractableId == currentBattleMap.SelectedLayout.TargetNPC)
	        {
		        hasRescuedNPC = true;
	        }
        }

        /// <summary>
        /// A meter already at or above the max is only marked active, with no fill added and no
        /// event raised. Otherwise the value is added, so with max 100, fill 90 and value 20 the
        /// fill becomes 110, the meter turns active, and the event carries 0, 110, 20.
        /// </summary>
        public void AddParleyMeterFill(int value)
        {
	        if (ParleyBarFill >= GlobalSettings.ParleyBarFillMax)
	        {
		        ParleyMeterActive = true;
		        return;
	        }
	        
	        ParleyBarFill += value;

	        if (ParleyBarFill >= GlobalSettings.ParleyBarFillMax)
	        { 
		        ParleyMeterActive = true;
	        }

	        Actor.Context.Trigger<UpdateParleyMeter>(null, 0, ParleyBarFill, value);
        }

        /// <summary>
        /// Empties the meter and reports the full max as removed, with 1 as the first event
        /// argument.
        /// </summary>
        public void UsedParley(int level)
        {
	        ParleyBarFill = 0;
	        ParleyMeterActive = false;
	        Actor.Context.Trigger<UpdateParleyMeter>(null, 1, 0, -GlobalSettings.ParleyBarFillMax);
        }

        /// <summary>
        /// Replaces the list with every owned hero, alive or not, so it should run once the heroes
        /// are in place and before loot or IsAlive depend on it.
        /// </summary>
        public void SetOriginalHeroesAmount()
        {
	        OriginalHeroes = OwnedObjects.OfType<Hero>().ToList();
        }

        public void AddLoot(LootItem loot)
        {
	        Logger.Log($"[Loot] Added new item to loot cache. {loot}", 1);
	        lootCache.Add(loot);
        }

        public void AddLoot(List<LootItem> loot)
        {
	        lootCache.AddRange(loot);
	        Logger.Log($"[Loot] Added {loot.Count} items to loot cache ({lootCache.Count}).", 1);
        }

        /// <summary>
        /// The queue is copied and cleared before handing out, so items added meanwhile wait for
        /// the next run instead of changing the list being walked. Each item runs as a nested
        /// coroutine followed by a 1.5 second pause, and LootingStart and LootingEnd fire only when
        /// there is loot.
        /// </summary>
        public IEnumerator<IFlowResponse> LootHandler()
        {
            Logger.Log("[Loot] Checking loot", 1);
            if (!lootCache.Any())
	        {
		        Logger.Log("[Loot] Player has no loot", 1);
		        yield break;
	        }

	        Logger.Log($"[Loot] Player has {lootCache.Count} items to loot. Looting now...", 1);

	        List<LootItem> loot = lootCache.ToList();
	        lootCache.Clear();
	        Actor.Context.Trigger<LootingStart>(null);
	        foreach (LootItem lootItem in loot)
	        {
		        yield return new Coroutine(DistributeLootItem(lootItem));
		        yield return new WaitForSeconds(TimeSpan.FromSeconds(1.5f));
	        }
	        Actor.Context.Trigger<LootingEnd>(null);
        }

        /// <summary>
        /// Each loot type offers two actions: sell, which awards the item's SellPrice as currency,
        /// or a type-specific loot action. The first matching case wins, and a type matching no
        /// case yields nothing.
        /// </summary>
        private IEnumerator<IFlowResponse> DistributeLootItem(LootItem loot)
        {
	        switch (loot)
	        {
		        case UpgradeLoot echoLoot:
			        // For upgrade, gold and artefact loot the loot callback given to the action
			        // does nothing.
			        PlayerAction lootResource = new LootResourceAction(this, echoLoot, (heroId, itemId) => { });
			        yield return new WaitForPlayerResponse(new List<PlayerAction> { new SellLootAction(this, echoLoot, () => OverworldApi.AwardCurrency(echoLoot.SellPrice)), lootResource }, Actor);
			        break;
		        case GoldLoot goldLoot:
			        lootResource = new LootResourceAction(this, goldLoot, (heroId, itemId) => { });
			        yield return new WaitForPlayerResponse(new List<PlayerAction> { new SellLootAction(this, goldLoot, () => OverworldApi.AwardCurrency(goldLoot.SellPrice)), lootResource }, Actor);
			        break;
		        case Artefact artefactLoot:
			        lootResource = new LootResourceAction(this, artefactLoot, (heroId, itemId) => { });
			        yield return new WaitForPlayerResponse(new List<PlayerAction> { new SellLootAction(this, artefactLoot, () => OverworldApi.AwardCurrency(artefactLoot.SellPrice)), lootResource }, Actor);
			        break;
		        case Tome tomeLoot:
			        PlayerAction lootAction = new LootTomeAction(this, tomeLoot, (heroId, itemId) =>
			        {
				        // The tome goes to the overworld by hero id, and its effects become
				        // modifiers on the matching original hero.
				        Hero hero = OriginalHeroes.FirstOrDefault(h => h.OverworldId == heroId);
				        OverworldApi.LootTome(heroId, tomeLoot);
				        if (tomeLoot.Effects != null && tomeLoot.Effects.Any()) hero.AddModifiers(tomeLoot.Effects);
			        });

			        yield return new WaitForPlayerResponse(new List<PlayerAction> { new SellLootAction(this, tomeLoot, () => OverworldApi.AwardCurrency(tomeLoot.SellPrice)), lootAction }, Actor);
			        break;
		        case Item itemLoot:
			        lootAction = new LootItemAction(this, itemLoot, (heroId, itemId) =>
			        {
				        Hero hero = OriginalHeroes.FirstOrDefault(h => h.OverworldId == heroId);
				        // A positive itemId names an item being replaced: it is removed from the
				        // hero, recorded in UsedItems and unequipped in the overworld before the
				        // new item is added and equipped.
				        if (itemId > 0)
				        {
					        hero?.Items.RemoveAll(i => i.Id == itemId);
					        hero?.UsedItems.Add(itemId);
					        OverworldApi.UnequipItem(itemId, heroId);
				        }

				        hero?.Items.Add(itemLoot);
				        hero?.GainedItems.Add(itemLoot);
				        
				        OverworldApi.EquipItem(itemLoot, heroId);
			        });

			        yield return new WaitForPlayerResponse(new List<PlayerAction> { new SellLootAction(this, itemLoot, () => OverworldApi.AwardCurrency(itemLoot.SellPrice)), lootAction }, Actor);
			        break;
		        case Rune runeLoot:
			        lootAction = new LootRuneAction(this, runeLoot, (heroId, itemId) =>
			        {
				        Hero hero = OriginalHeroes.FirstOrDefault(h => h.OverworldId == heroId);
				        // An itemId of 0 means the rune goes into a free slot; otherwise the rune
				        // with that id is unequipped first.
				        if (itemId == 0)
				        {
					        hero?.EquipRune(runeLoot);
					        OverworldApi.EquipRune(runeLoot, heroId);
				        }
				        else
				        {
					        hero?.UnequipRune(itemId);
					        hero?.EquipRune(runeLoot);
					        // If the hero still lists the old rune, ReplaceRune gets the Rune
					        // object; otherwise it gets only its id.
					        if (hero.Runes.Exists(x => x.Id == itemId))
					        {
						        Rune r = hero.Runes.First(x => x.Id == itemId);
						        OverworldApi.ReplaceRune(runeLoot, r, heroId);
					        }
					        else
					        {
						        OverworldApi.ReplaceRune(runeLoot, itemId, heroId);
					        }
				        }
			        });

			        yield return new WaitForPlayerResponse(new List<PlayerAction> { new SellLootAction(this, runeLoot, () => OverworldApi.AwardCurrency(runeLoot.SellPrice)), lootAction }, Actor);
			        break;
		        case Gem gemLoot:
			        lootAction = new LootGemAction(this, gemLoot, (heroId, abilityId) =>
			        {
				        Logger.Log($"[Player] Looted gem {gemLoot.Name} on hero {heroId} ability {abilityId}", 1);
				        // The overworld is updated before the hero lookup, so the gem is recorded
				        // there even when no original hero matches.
				        OverworldApi.EquipGem(gemLoot, heroId, abilityId);
				        Hero hero = OriginalHeroes.FirstOrDefault(h => h.OverworldId == heroId);
				        
				        if (hero == null) return;
				        
				        Logger.Log($"[Player] Ability {hero.Abilities.Count} {hero.Abilities[0].StaticId}", 1);
				        Ability ability = hero.Abilities.First(a => a.StaticId == abilityId);

				        if (ability == null) return;
				        
				        // The ability's current gem is removed before the new gem name is set, and
				        // then ObjectFactory rebuilds the ability.
				        ability.RemoveCurrentGem();
				        ability.Gem = gemLoot.Name;
				        ObjectFactory.UpdateAbilityMidGame(ability);
			        });

			        yield return new WaitForPlayerResponse(new List<PlayerAction> { new SellLootAction(this, gemLoot, () => OverworldApi.AwardCurrency(gemLoot.SellPrice)), lootAction }, Actor);
			        break;
	        }
        }

        public bool Won { get; set; }

        /// <summary>
        /// The checks run in order, so the escape rules come first: under Escape with three
        /// original heroes, two escaped and one dead, the second check returns true before the
        /// all-heroes-gone checks. Minions only keep a player alive when it began with no heroes.
        /// </summary>
        public override bool IsAlive
        {
	        get
	        {
		        if (HasSurrendered) return false;
		        if ((currentWinCondition == WinCondition.Escape || currentWinCondition == WinCondition.EscapeAfterInteract) && escapedHeroesTotal > 1) return true;
		        if ((currentWinCondition == WinCondition.Escape || currentWinCondition == WinCondition.EscapeAfterInteract) && diedHeroesTotal > 1) return false;
		        // Did we start with heroes and they are all dead/escaped?
		        if (OriginalHeroes.Count > 0 && HeroesAlive.Count == 0) return false;
		        // Did we start with heroes and everyone is dead (regardless if escaped)
		        if (OriginalHeroes.Count > 0 && diedHeroesTotal == OriginalHeroes.Count) return false;
		        // Do we still have heroes to fight with?
		        if (HeroesAlive.Count > 0) return true;
		        // At this point we have no heroes left on battle map, so check if we had minions (like summoned enemies)
		        if (OriginalHeroes.Count == 0 && MinionsAlive.Count > 0) return true;
		        
		        return false;
	        }
        }

        /// <summary>
        /// Feeds diedHeroesTotal, which IsAlive reads for the escape rule and the all-dead rule.
        /// </summary>
        public void HeroDeath()
        {
	        diedHeroesTotal += 1;
        }
		
        /// <summary>
        /// Signature raised through Actor.Context.Trigger by AddParleyMeterFill and UsedParley.
        /// </summary>
        public delegate void UpdateParleyMeter(int bars, int fill, int removedFill);
        public delegate void TutorialCheck();

        public delegate void OnPlayerReceiveUpgrades(int playerId, int echoes, int newTotal);
        public delegate void OnPlayerReceiveArtefacts(int playerId, int echoes, int newTotal);
        public delegate void OnPlayerReceiveGold(int playerId, int gold, int newTotal);

        /// <summary>
        /// LootingStart and LootingEnd are raised around the item loop in LootHandler.
        /// </summary>
        public delegate void LootingStart();
        public delegate void LootingEnd();
    }
}
