/*
 * Runs a scripted series of gameplay checks against a reduced copy of a game configuration and
 * returns a summary string. Run copies the source config, overrides its size, heat, cargo, XP and
 * enemy values, and installs a map with one tree and one coal deposit. It then builds a fresh
 * simulation for each scenario and drives it with card plays, carrot toggles, robot and preset
 * selection, whistles and ticks, checking state with Require. Each group of checks that completes
 * appends a label to messages, and the joined labels become the "PASS:" result. Every Unity object
 * collected in created is destroyed when Run exits, whether the checks finish or throw.
 */
using System.Collections.Generic;
using UnityEngine;

namespace EmberRail
{
    public static partial class SimulationChecks
    {
        /// <summary>
        /// The return statement is the last line of the try block, so a PASS string comes back only
        /// when control reaches the end. All overrides are written to the object returned by Copy;
        /// source itself is only passed to Copy.
        /// </summary>
        public static string Run(GameConfig source)
        {
            // Copy, Map and several helper checks add the Unity objects they make to this list.
            // The finally block destroys them with Destroy in play mode and DestroyImmediate in
            // edit mode, so editor runs do not leave assets behind.
            List<Object> created = new List<Object>();
            List<string> messages = new List<string>();
            // injectedCardId is a static field shared across calls, so it is reset here before any
            // simulation is built. Each call to Run then starts its card injection from the same
            // value.
            injectedCardId = 100000;
            try
            {
                GameConfig c = Copy(source, created);
                c.includeHauler = false;
                c.tutorialMode = false;
                // The grid is 28x15, the rail is on row 7 and the train starts at x=8. stopTicks
                // 2000 keeps the automatic deadline out of the early scenarios; the deadline case
                // further down lowers it to 1.
                c.width = 28; c.height = 15; c.trainStartX = 8; c.railY = 7; c.stopTicks = 2000;
                // These heat values drive several worked checks below. The furnace cap is 20, so
                // heat 19 has room for one wood point but not a three-point coal. Travel and
                // departure each cost 10, so the natural run whistles once total fuel reaches 10.
                c.initialHeat = 2f; c.maxHeat = 20f; c.travelHeatCost = 10f; c.departureHeat = 10f;
                c.woodHeat = 1f; c.coalHeat = 3f; c.robotTravelHeatCost = 0f;
                // xpPerCard 12 sets the progression boundary tested below. After 11 XP no card is
                // earned. At 12 XP each of the two robots earns one card, which takes the
                // collection from 3 to 5. At 60 XP there are 5 grants per robot, 10 cards earned
                // and 13 in total.
                c.backpackCapacity = 3; c.carrotCount = 3; c.xpPerCard = 12; c.upgradeSlots = 3;
                // Enemies get health 1, which the one-hit melee checks rely on. Their move and
                // attack intervals are set to 1000 ticks.
                c.enemyMoveTicks = c.enemyAttackTicks = 1000; c.enemyHealth = 1;
                // Wood sits at (14,5) and coal at (15,5). The specialization checks expect robot 0
                // to pick the wood target and robot 1 the coal target.
                MapDefinition resourceMap = Map("Ресурсы", created);
                resourceMap.objects.Add(new MapPlacement(MapObjectKind.Tree, 14, 5));
                resourceMap.objects.Add(new MapPlacement(MapObjectKind.Coal, 15, 5));
                c.maps = new[] { resourceMap };

                RailSimulation sim = MechanicalSimulation(c);
                // A fresh simulation must have two robots with two presets each and a shared hand
                // of exactly three carrots. No brain node may carry a reward, a queued reward, or
                // a WorkTarget or EnemyTarget command.
                Require(sim.State.robots.Count == 2 && sim.State.robots.TrueForAll(r => r.presets.Count == 2), "Two robots/two presets missing");
                Require(sim.GetAvailableCards().Count == 3 && sim.State.carrotsAvailable == 3 && sim.State.cardsEarned == 0, "Initial shared hand is not three unearned carrots");
                foreach (RobotState r in sim.State.robots) foreach (BrainState b in r.presets) Require(!b.nodes.Exists(n => n.reward || n.desiredReward || n.command == CommandKind.WorkTarget || n.command == CommandKind.EnemyTarget), "Brain has initial reward or obsolete goal-selection node");
                // original is the id of one physical carrot. The following lines follow it through
                // a rejected play, queueing, cancellation, application and final consumption,
                // checking after each step that the card is neither lost nor duplicated.
                int original = sim.State.cards[0].id;
                // A play on slot 0 must fail, and a failed play must leave all three cards in the
                // hand.
                Require(!sim.PlayCard(original, 0) && sim.GetAvailableCards().Count == 3, "Invalid card play consumed card");
                // After one tick a carrot played on slot 7 is only queued: desiredReward is set
                // while reward stays false until the next cycle boundary.
                sim.Step(); Require(sim.PlayCard(original, 7), "Could not queue carrot");
                Require(sim.State.robot.brain.nodes[7].desiredReward && !sim.State.robot.brain.nodes[7].reward, "Carrot applied inside cycle");
                // Assigning the card keeps it in State.cards but hides it from GetAvailableCards:
                // the hand shrinks to 2 while the collection stays at 3.
                Require(sim.State.cards.Count == 3 && sim.GetAvailableCards().Count == 2, "Assigned card disappeared from collection or stayed in hand");
                // Cancelling a queued carrot that was never applied must put the same card id back
                // in the hand. Calling SetCarrot(7, false) a second time must not create a second
                // copy.
                Require(sim.SetCarrot(7, false) && sim.GetAvailableCards().Exists(card => card.id == original), "Canceled placement did not return original card");
                Require(sim.SetCarrot(7, false) && sim.State.cards.Count == 3, "Repeated removal duplicated carrot");
                // The card is replayed and three more ticks run; the pending reward must not touch
                // the cycle that is ending.
                sim.PlayCard(original, 7); Step(sim, 3); Require(!sim.State.robot.brain.nodes[7].reward, "Queued reward affected ending cycle");
                // The next tick crosses the cycle boundary, where the queued reward becomes
                // active.
                sim.Step(); Require(sim.State.robot.brain.nodes[7].reward, "Carrot failed to apply at next boundary");
                sim.SetCarrot(7, false);
                // Once the reward has been visited, removing it only marks pendingChanges. The
                // card stays in the collection but cannot be played again until that visit
                // resolves.
                Require(!sim.PlayCard(original, 7) && sim.State.robot.brain.pendingChanges && sim.State.cards.Count == 3, "Removed in-flight carrot became reusable before its pending visit resolved");
                Step(sim, 3);
                // After three more ticks the pending visit has resolved and the used carrot is
                // removed from State.cards instead of being refunded.
                Require(!sim.State.cards.Exists(card => card.id == original), "Pending final reward visit returned its used carrot");
                messages.Add("two robots / empty presets / pending carrot conservation");

                // A second simulation spreads two distinct carrots across robot 0's two presets,
                // then checks that robot 1 cannot see or reuse either of them.
                RailSimulation distinct = MechanicalSimulation(c);
                int firstCarrot = distinct.State.cards[0].id, secondCarrot = distinct.State.cards[1].id;
                Require(distinct.PlayCard(firstCarrot, 7), "Preset I placement rejected");
                distinct.SelectPreset(1);
                Require(!distinct.GetAvailableCards().Exists(card => card.id == firstCarrot) && !distinct.PlayCard(firstCarrot, 8), "Assigned carrot reappeared in another preset's hand");
                // Preset II must accept its own second carrot on slot 8. It must refuse to move
                // that same card onto slot 7, which in preset II is a separate slot from preset
                // I's slot 7.
                Require(distinct.PlayCard(secondCarrot, 8) && !distinct.PlayCard(secondCarrot, 7), "Preset II did not require its own physical carrot");
                distinct.SelectRobot(1);
                Require(!distinct.GetAvailableCards().Exists(card => card.id == firstCarrot || card.id == secondCarrot) && !distinct.PlayCard(firstCarrot, 5), "Card duplicated between robots");
                distinct.SelectRobot(0); distinct.SelectPreset(0);
                Require(distinct.State.robot.brain.nodes[7].desiredReward && !distinct.State.robot.brain.nodes[8].desiredReward, "Preset I layout was overwritten by II");
                int switchXp = distinct.State.robot.experience;
                // Twenty alternating preset switches must leave experience unchanged and every
                // preset's cycle counter at zero, so switching alone earns nothing.
                for (int i = 0; i < 20; i++) distinct.SelectPreset(i % 2);
                Require(distinct.State.robot.experience == switchXp && distinct.State.robot.presets.TrueForAll(b => b.cycles == 0), "Preset switch awarded phantom XP/cycles");
                distinct.SelectPreset(0);
                distinct.SetCarrot(7, false);
                // Refunding preset I's carrot must free only that card. The second carrot keeps
                // ownerRobotId 0 and stays queued on preset II's slot 8.
                Require(distinct.GetAvailableCards().Exists(card => card.id == firstCarrot) && distinct.State.cards.Find(card => card.id == secondCarrot).ownerRobotId == 0 && distinct.State.robot.presets[1].nodes[8].desiredReward, "Refunding preset I disturbed preset II's independent carrot");
                distinct.SelectPreset(1); distinct.SetCarrot(8, false); distinct.SelectRobot(1);
                // Preset II's carrot was never visited, so removing it returns it to the shared
                // hand at once, and robot 1 can then place it on slot 5.
                Require(distinct.GetAvailableCards().Exists(card => card.id == secondCarrot) && distinct.PlayCard(secondCarrot, 5), "Unvisited removed carrot did not return to the shared hand");
                RailSimulation activeReturn = MechanicalSimulation(c);
                int heldId = activeReturn.State.cards[0].id;
                // Here the carrot is played, a tick passes and then it is removed, so it stays
                // held rather than being refunded at once.
                activeReturn.PlayCard(heldId, 7); activeReturn.Step(); activeReturn.SetCarrot(7, false);
                // While it is held, robot 1 must not be able to play the same card.
                activeReturn.SelectRobot(1); Require(!activeReturn.PlayCard(heldId, 5), "Active removed reward duplicated before cycle boundary");
                Step(activeReturn, 4);
                // After four more ticks the held carrot must be consumed and gone from
                // State.cards, not handed back to the hand.
                Require(!activeReturn.PlayCard(heldId, 5) && !activeReturn.State.cards.Exists(card => card.id == heldId), "Expired visited reward was returned instead of consumed");
                messages.Add("preset independence / distinct physical carrots / global reservation / no switch XP");

                RailSimulation rules = MechanicalSimulation(c);
                // Give injects a Move command card for this test and returns its id, which
                // PlayCard and RemoveCommand then use.
                int move = Give(rules, CardKind.Command, CommandKind.Move, UpgradeKind.ExpandedPack);
                // Slot 7 holds the fixed output and must reject a command card. After a tick,
                // middle-row slot 2 must accept it.
                Require(!rules.PlayCard(move, 7), "Command replaced fixed output");
                rules.Step(); Require(rules.PlayCard(move, 2), "Movement rejected by middle-row slot");
                // The accepted command is only desired until the boundary, so slot 2 still reads
                // Empty.
                Require(rules.State.robot.brain.nodes[2].command == CommandKind.Empty, "Command applied midcycle");
                // Cancelling the queued command works once; a second RemoveCommand must fail
                // instead of refunding the card again.
                Require(rules.RemoveCommand(2) && !rules.RemoveCommand(2), "Queued command cancellation duplicated card");
                rules.PlayCard(move, 2); rules.SetCarrot(2, true);
                // PinPath forces route 2 → 6 → 7, so that after the next boundary the robot passes
                // through the rewarded Move slot.
                PinPath(rules.State.robot, rules.State.robot.brain, 2, 6, 7);
                Step(rules, 3); rules.Step();
                Require(rules.State.robot.brain.activeNode == 2 && rules.State.robot.brain.nodes[2].command == CommandKind.Move, "Configured middle slot not routed");
                rules.RemoveCommand(2);
                // Removing an active command only clears desiredCommand; the Move stays in place
                // until the cycle boundary.
                Require(rules.State.robot.brain.nodes[2].command == CommandKind.Move && rules.State.robot.brain.nodes[2].desiredCommand == CommandKind.Empty, "Removal ignored cycle boundary");
                Step(rules, 2);
                Vector2Int emptyPosition = rules.State.robot.position;
                rules.Step();
                // After the boundary, slot 2 is an empty socket that still uses a tick as the
                // active node, and the robot must stay at the position recorded the tick before.
                Require(rules.State.robot.brain.activeNode == 2 && rules.State.robot.brain.nodes[2].command == CommandKind.Empty && rules.State.robot.position == emptyPosition, "Removed command must remain a one-tick empty socket without movement");

                RailSimulation bypass = MechanicalSimulation(c);
                PinPath(bypass.State.robot, bypass.State.robot.brain, 2, 6, 7); bypass.Step();
                // With route 2, 6, 7 pinned, the planned path must have exactly these three nodes
                // and skip the central nodes 4 and 10.
                Require(bypass.State.robot.brain.plannedPath.Count == 3 && !bypass.State.robot.brain.plannedPath.Contains(4) && !bypass.State.robot.brain.plannedPath.Contains(10), "Empty central column was not bypassed");
                bypass.PlayCard(Give(bypass, CardKind.Command, CommandKind.Move, UpgradeKind.ExpandedPack), 4); bypass.SetCarrot(4, true);
                PinPath(bypass.State.robot, bypass.State.robot.brain, 1, 4, 5, 7); Step(bypass, 2); bypass.Step();
                // Once slot 4 holds a rewarded Move and route 1, 4, 5, 7 is pinned, the planned
                // path must keep node 4 and have four nodes.
                Require(bypass.State.robot.brain.plannedPath.Count == 4 && bypass.State.robot.brain.plannedPath.Contains(4), "Rewarded central action lost to bypass");

                // A newly discovered empty socket is consumed as its own tick rather than flashing through.
                RailSimulation emptyTicks = MechanicalSimulation(c);
                PinPath(emptyTicks.State.robot, emptyTicks.State.robot.brain, 2, 6, 7);
                Vector2Int startPosition = emptyTicks.State.robot.position;
                // Tick 1 must sit on node 2 with cycles 0 and no movement. Tick 2 moves to node 6,
                // still with cycles 0. Tick 3 completes the first cycle.
                emptyTicks.Step();
                Require(emptyTicks.State.robot.brain.activeNode == 2 && emptyTicks.State.robot.brain.cycles == 0 && emptyTicks.State.robot.position == startPosition, "First empty socket was skipped or moved the robot");
                emptyTicks.Step();
                Require(emptyTicks.State.robot.brain.activeNode == 6 && emptyTicks.State.robot.brain.cycles == 0, "Second empty socket did not consume a separate tick");
                emptyTicks.Step();
                Require(emptyTicks.State.robot.brain.cycles == 1, "Empty route did not reach its final action on its third tick");
                messages.Add("editable middle slots / command conservation / authored bypass / empty socket ticks");

                RailSimulation progress = MechanicalSimulation(c);
                // Trees are cleared and route 2, 6, 7 is pinned, so the XP checks below see
                // three-tick cycles worth 1 XP each. 33 ticks give 11 XP to every robot.
                progress.State.trees.Clear(); PinPath(progress.State.robot, progress.State.robot.brain, 2, 6, 7);
                Step(progress, 11 * 3);
                Require(progress.State.robots.TrueForAll(r => r.experience == 11) && progress.State.cardsEarned == 0, "XP threshold crossed before 12");
                Step(progress, 3);
                Require(progress.State.robots.TrueForAll(r => r.experience == 12) && progress.State.cardsEarned == 2 && progress.State.cards.Count == 5, "Both robots did not grant shared cards at 12 XP");
                // Cards are granted in a fixed order: the first two grants must be a Move command
                // at index 3 and an ExpandedPack upgrade at index 4.
                Require(progress.State.cards[3].command == CommandKind.Move && progress.State.cards[4].upgrade == UpgradeKind.ExpandedPack, "Deterministic shared loot sequence changed");
                // 144 more ticks are 48 more cycles, taking each robot from 12 to 60 XP.
                Step(progress, 12 * 12);
                Require(progress.State.robots.TrueForAll(r => r.experience == 60) && progress.State.cardsEarned == 10 && progress.State.cards.Count == 13, "Repeated XP grants lost cards");
                RailSimulation separate = MechanicalSimulation(c);
                separate.SetCarrot(1, true); separate.SetCarrot(7, true);
                // Carrots on slots 1 and 7 are set only for robot 0. After four ticks robot 0 must
                // have 3 XP and robot 1 must have 1 XP, so reward XP stays with the robot that
                // earned it.
                Step(separate, 4); Require(separate.State.robots[0].experience == 3 && separate.State.robots[1].experience == 1, "Reward/cycle XP leaked between robots");
                messages.Add("independent XP / 12-XP boundary / shared deterministic card income");

                RailSimulation resources = MechanicalSimulation(c);
                // Robot 0 gets a carrot on slot 7 and robot 1 one on slot 5. Selection then
                // returns to robot 0 so that State.robot refers to robot 0 again.
                resources.SetCarrot(7, true); resources.SelectRobot(1); resources.SetCarrot(5, true); resources.SelectRobot(0);
                resources.Step();
                Require(resources.State.robots[0].targetKind == TargetKind.Tree && resources.State.trees.Find(t => t.id == resources.State.robots[0].targetId).resource == ResourceKind.Wood, "Worker targeted coal");
                Require(resources.State.robots[1].targetKind == TargetKind.Tree && resources.State.trees.Find(t => t.id == resources.State.robots[1].targetId).resource == ResourceKind.Coal, "Miner targeted wood");
                Step(resources, 3);
                // After four ticks both robots must each carry one unit, and only robot 1's unit
                // may count as coal.
                Require(resources.State.robots[0].cargo == 1 && resources.State.robots[0].cargoCoal == 0 && resources.State.robots[1].cargo == 1 && resources.State.robots[1].cargoCoal == 1, "Simultaneous specialized harvesting failed");
                resources.SelectRobot(1);
                // With robot 1 selected and carrying one coal, CargoHeat must equal coalHeat,
                // which is 3.
                Require(resources.CargoHeat == 3f, "Coal does not yield three heat");
                // Upgrade cards are played with slot -1. One ExpandedPack raises the miner's
                // capacity from 3 to 4.
                Require(resources.PlayCard(Give(resources, CardKind.Upgrade, CommandKind.Empty, UpgradeKind.ExpandedPack), -1) && resources.CargoCapacity == 4, "Miner pack upgrade rejected");
                int universalShot = Give(resources, CardKind.Command, CommandKind.Ranged, UpgradeKind.ExpandedPack);
                int forbiddenAxe = Give(resources, CardKind.Upgrade, CommandKind.Empty, UpgradeKind.EfficientAxe);
                // The miner must accept a Ranged command on slot 2, which sets the card's owner to
                // the miner. It must refuse the EfficientAxe upgrade, which then stays in the
                // hand.
                Require(resources.PlayCard(universalShot, 2) && !resources.PlayCard(forbiddenAxe, -1) && resources.State.cards.Exists(card => card.id == universalShot && card.ownerRobotId == resources.State.robot.id) && resources.GetAvailableCards().Exists(card => card.id == forbiddenAxe), "Miner rejected universal shooting or consumed a worker-only axe");
                RailSimulation upg = MechanicalSimulation(c);
                upg.PlayCard(Give(upg, CardKind.Upgrade, CommandKind.Empty, UpgradeKind.ExpandedPack), -1);
                upg.PlayCard(Give(upg, CardKind.Upgrade, CommandKind.Empty, UpgradeKind.EfficientAxe), -1);
                upg.PlayCard(Give(upg, CardKind.Upgrade, CommandKind.Empty, UpgradeKind.ExpandedPack), -1);
                int secondAxe = Give(upg, CardKind.Upgrade, CommandKind.Empty, UpgradeKind.EfficientAxe);
                // Robot 0 installs pack, axe and pack: capacity 3 + 1 + 1 = 5. With three upgrades
                // installed and upgradeSlots 3, the second axe must be refused.
                Require(upg.CargoCapacity == 5 && !upg.PlayCard(secondAxe, -1), "Upgrade capacity/slot limit broken");
                // With the axe, four ticks toward output 7 must leave the worker with 2 wood,
                // where the worker without an axe in the resources case ended with 1.
                upg.SetCarrot(7, true); Step(upg, 4); Require(upg.State.robot.cargo == 2, "Axe did not increase wood yield");
                messages.Add("simultaneous specialization / coal value / robot-specific cards / upgrade limits");

                RailSimulation terminal = MechanicalSimulation(c);
                PinIntent(terminal, 8);
                EnemyState adjacent = new EnemyState { id = 999, position = new Vector2Int(13, 4) };
                // An enemy is placed at (13,4) and intent is pinned to slot 8. The first tick must
                // set the target to Enemy and put node 8 at index 3 of the planned path before the
                // robot moves.
                terminal.State.enemies.Add(adjacent); terminal.SetCarrot(8, true); terminal.Step();
                Require(terminal.State.robot.targetKind == TargetKind.Enemy && terminal.State.robot.brain.plannedPath[3] == 8, "Terminal did not define goal before first movement");
                // Three more ticks must kill the health-1 enemy and count it in enemiesDefeated.
                Step(terminal, 3); Require(!adjacent.alive && terminal.State.enemiesDefeated == 1, "Melee output did not kill adjacent enemy in one hit");

                RailSimulation opportunistic = MechanicalSimulation(c);
                PinPath(opportunistic.State.robot, opportunistic.State.robot.brain, 2, 6, 7);
                opportunistic.PlayCard(Give(opportunistic, CardKind.Command, CommandKind.Ranged, UpgradeKind.ExpandedPack), 2);
                opportunistic.SetCarrot(2, true);
                opportunistic.SetCarrot(7, true);
                // Ranged on slot 2 and output 7 are both rewarded, and an enemy is placed at
                // (13,5).
                EnemyState shotTarget = new EnemyState { id = 999, position = new Vector2Int(13, 5) };
                opportunistic.State.enemies.Add(shotTarget);
                Vector2Int beforeShot = opportunistic.State.robot.position;
                opportunistic.Step();
                // The first tick must kill it from where the robot stands, while the robot's goal
                // stays the tree target.
                Require(!shotTarget.alive && opportunistic.State.robot.targetKind == TargetKind.Tree && opportunistic.State.robot.position == beforeShot, "Intermediate shot changed goal, moved robot, or failed");
                messages.Add("terminal-directed movement / one-hit melee / opportunistic shot");
                CheckMeleeTracking(c); messages.Add("enemy ID tracking / moving target coordinates / eight-neighbour melee / cardinal work range");

                RailSimulation fullFurnace = MechanicalSimulation(c);
                // The board is emptied and heat set to 19, so only one point fits. The robot
                // carries 2 units, one of them coal, and starts next to the furnace with the
                // furnace as its target.
                fullFurnace.State.trees.Clear(); fullFurnace.SetCarrot(7, true); fullFurnace.State.heat = 19f;
                fullFurnace.State.robot.cargo = 2; fullFurnace.State.robot.cargoCoal = 1;
                // Coal does not fit the last point of heat; it must remain carried.
                fullFurnace.State.robot.position = fullFurnace.State.furnace + new Vector2Int(-1, 0);
                fullFurnace.State.robot.targetKind = TargetKind.Furnace;
                // The wood unit fits and fills heat to 20. The coal is worth 3 and does not fit,
                // so it must remain carried.
                Step(fullFurnace, 4); Require(fullFurnace.State.heat == 20f && fullFurnace.State.robot.cargo == 1 && fullFurnace.State.robot.cargoCoal == 1 && fullFurnace.CargoHeat == 3f, "Furnace cap destroyed unfit coal");
                // Four more ticks at a full furnace must still leave that single unit of cargo in
                // place.
                Step(fullFurnace, 4); Require(fullFurnace.State.robot.cargo == 1 && fullFurnace.State.heat == 20f, "Full furnace destroyed retained load");
                messages.Add("item-fit furnace cap / retained partial coal");
                CheckFurnaceApproaches(c); messages.Add("occupied furnace approach rerouted / full and coal-fit waiting reasons persist");
                CheckWorkTargetRefresh(c); messages.Add("pack expansion resumes both specialists / partial unload refills pack / resource exhaustion still unloads");
                CheckChangingTargets(c); messages.Add("dead and moving enemies retargeted / completed or unavailable nest targets cleared / preset intentions preserved");
                CheckIndividualWhistle(c); messages.Add("individual whistle / other robot keeps working / departure recalls all");

                RailSimulation along = MechanicalSimulation(c);
                Vector2Int platformSpot = new Vector2Int(TrainLayout.PlatformStart(c, 0), TrainLayout.RailY(c));
                along.State.robot.position = platformSpot + new Vector2Int(0, -2);
                // The robot stands two cells below the platform spot carrying 3 units, one of them
                // coal. WhistleAll must not credit or drop any of the load.
                along.State.robot.cargo = 3; along.State.robot.cargoCoal = 1; along.WhistleAll();
                Require(along.State.robot.cargo == 3 && along.State.bonusFuel == 0f, "Whistle prematurely credited/discarded load");
                // The first tick must not credit cargo before robot 0 boards, while robot 1 must
                // already be on board.
                along.Step(); Require(!along.State.robot.boarded && along.State.bonusFuel == 0f && along.State.robots[1].boarded, "Cargo credited before entry or second robot failed to board");
                // Actual boarding credits the load: 2 wood × 1 + 1 coal × 3 = 5 bonus fuel, and
                // the pack is emptied.
                along.Step(); Require(along.State.robot.boarded && along.State.robot.position == platformSpot && along.State.bonusFuel == 5f && along.State.robot.cargo == 0, "Actual boarding failed to recover mixed load");
                // A second whistle after boarding must not add the same load again.
                Step(along, 4); along.WhistleAll(); Require(along.State.bonusFuel == 5f, "Boarding credited twice");
                RailSimulation full = MechanicalSimulation(c);
                full.State.heat = 20f; full.State.robots[0].cargo = 3; full.State.robots[1].cargo = full.State.robots[1].cargoCoal = 3; full.WhistleAll();
                full.Step();
                // The expected total is furnace 20, plus robot 0's 3 wood × 1, plus robot 1's 3
                // coal × 3, giving 32. This exceeds the cap of 20, so the overflow must be kept as
                // reserve.
                Require(full.State.TotalFuel == 32f && full.State.robots.TrueForAll(r => r.boarded), "Two loads did not exceed furnace cap in reserve");
                messages.Add("both robots evacuate / actual boarding / once-only cargo / overflow reserve");

                CheckMemory(c);
                messages.Add("carrot outranks memory / one empty replay / new-reward override");

                CheckUnbiasedRouting(c);
                messages.Add("equal branches ignore world utility / unavailable rewarded commands stay selected / no self-training");

                CheckNests(c, created);
                messages.Add("multiple independent nests / rock seal / permanent collapse / existing enemies retained");
                CheckObstacles(c, created);
                messages.Add("rock pathfinding / unreachable nearest skipped / robot collision");
                CheckTravel(c, created);
                messages.Add("fixed travel cost / frozen transit / zero reserve / two-robot preset progression");
                // This deadline config has no maps, stopTicks 1 and heat 10, which equals the
                // departure cost.
                GameConfig deadline = Copy(c, created); deadline.maps = new MapDefinition[0]; deadline.stopTicks = 1; deadline.initialHeat = 10f;
                RailSimulation exact = MechanicalSimulation(deadline); exact.Step();
                // On the deadline tick the train switches to departing but stays at offset 0. It
                // moves only on the following tick.
                Require(exact.State.departing && exact.State.trainOffset == 0, "Deadline tick moved train early");
                exact.Step(); Require(exact.State.trainOffset == 1, "Following departure tick did not move train");
                deadline.initialHeat = 2f;
                RailSimulation insufficient = MechanicalSimulation(deadline); insufficient.Step();
                // With heat 2, below the departure cost, the deadline tick must still start
                // departure with the run playing and no fuelEmergency set.
                Require(insufficient.State.status == RunStatus.Playing && insufficient.State.departing && !insufficient.State.fuelEmergency, "Deadline checked fuel before evacuation");
                messages.Add("auto-depart timing / insufficient reserve loss");
                CheckCollapse(c, created); messages.Add("deadline collapse and train advance together / early departure preserves ground / swallowed actors / boarding survives");
                CheckMovingBoarding(c, created); messages.Add("boarding targets current moving platform / old cell rejected / riders carried once / current rear hitch");
                CheckBoardingIntercept(c, created); messages.Add("moving berth interception / waiting without bonus movement / occupied seats / off-map rejection / roller crush / once-only cargo");
                CheckHauler(c, created); messages.Add("optional hauler / slow independent presets / push carries riders / rear hitch / charge blockers and destruction");
                CheckHaulerCargo(c, created); messages.Add("hauler resource-only charge / enemy priority / exact cargo cap / furnace unload / pack refresh");
                CheckRockMining(c, created); messages.Add("miner fixed rock action / actual destruction XP / cleared stale targets / preserved specializations");
                CheckCampaign(c, created);
                CheckCrewUpkeep(c, created);
                CheckFuelEmergency(c, created);
                CheckWagonExpansion(c, created);
                CheckRoguelikeRoutes(c, created);
                messages.Add("ten generated stops / six deterministic patterns / accessible resources / saved offers and event / duplicate models");
                messages.Add("post-boarding fuel settlement / emergency repeated burn and reduced fare / expanded fuel storage / two-wagon actions");
                messages.Add("physical platform/roof/hitch crew / per-robot travel price / loss-adjusted payment / checkpoint once-only debit");
                CheckUpgradeCards(c, created); messages.Add("two upgrade slots / universal lens and learning module / precise range and cycle XP / lossless old-slot migration");
                messages.Add("tutorial crew / once-only paid travel / free miner kit / shared action economy / preparation editing / map overrides");
                CheckCheckpoints(c, created); messages.Add("checkpoint aliases / both preset memories / RNG and serial continuation / preparation flags / rejected invalid snapshot");
                CheckRecovery(c, created); messages.Add("partial losses / one-use recovery / empty squad / salvage guards / six-role and plant snapshots");

                GameConfig round = Copy(c, created);
                MapDefinition hauling = Map("Рабочий маршрут", created);
                // Trees are placed at x = 10, 12, 14, 16, 18 on row 4, and coal at (17,5) and
                // (18,6).
                for (int x = 10; x <= 18; x += 2) hauling.objects.Add(new MapPlacement(MapObjectKind.Tree, x, 4));
                hauling.objects.Add(new MapPlacement(MapObjectKind.Coal, 17, 5)); hauling.objects.Add(new MapPlacement(MapObjectKind.Coal, 18, 6));
                round.maps = new[] { hauling };
                // The natural run is built with the RailSimulation constructor directly, unlike
                // the other scenarios, which use MechanicalSimulation.
                RailSimulation naturalRun = new RailSimulation(round);
                naturalRun.SetCarrot(1, true);
                // Robot 0 gets carrots on slots 1 and 5, and robot 1 a carrot on slot 5. Selection
                // then returns to robot 0.
                naturalRun.SetCarrot(5, true); naturalRun.SelectRobot(1); naturalRun.SetCarrot(5, true); naturalRun.SelectRobot(0);
                int guard = 0;
                // Each pass either completes a ready journey or ticks once. At 10 total fuel the
                // crew is whistled, and the train departs once everyone has boarded. guard caps
                // the loop at 1000 passes.
                while (naturalRun.State.status == RunStatus.Playing && guard++ < 1000)
                {
                    if (naturalRun.State.journeyReady) naturalRun.CompleteTravel();
                    else
                    {
                        if (naturalRun.State.TotalFuel >= 10f) naturalRun.WhistleAll();
                        if (!naturalRun.State.departing && naturalRun.State.robots.TrueForAll(r => r.boarded)) naturalRun.Depart();
                        naturalRun.Step();
                    }
                }
                // The message includes the result title and total fuel to show where a failing run
                // ended.
                Require(naturalRun.State.status == RunStatus.Won, "Natural two-robot run failed: " + naturalRun.State.resultTitle + " fuel=" + naturalRun.State.TotalFuel);
                naturalRun.Restart(round.randomSeed);
                // Restart with the config's seed must reset every robot's XP, upgrades and preset
                // rewards, earned cards and the three-card hand.
                Require(naturalRun.State.robots.TrueForAll(r => r.experience == 0 && r.upgrades.Count == 0 && r.presets.TrueForAll(b => !b.nodes.Exists(n => n.reward || n.desiredReward))) && naturalRun.State.cardsEarned == 0 && naturalRun.State.cards.Count == 3, "Restart leaked progression");
                messages.Add("natural two-robot supply/boarding run: " + guard + " ticks / clean restart");
                // RunSpecialists returns its own message, which is appended to the summary as it
                // is.
                messages.Add(RunSpecialists(c));
                return "PASS: " + string.Join("; ", messages);
            }
            finally { foreach (Object o in created) { if (Application.isPlaying) Object.Destroy(o); else Object.DestroyImmediate(o); } }
        }

        /// <summary>
        /// Whistle indices -1 and 99 must recall nobody. Whistle(1) must recall only robot 1 and
        /// keep robot 0 selected. After a tick robot 1 is aboard while robot 0 keeps a one-node
        /// path and stays off the train. A parameterless Whistle acts on the selected robot, and
        /// whistling a robot that is already aboard must not recall another. With heat 10, Depart
        /// must succeed and recall every robot still outside.
        /// </summary>
        static void CheckIndividualWhistle(GameConfig config)
        {
            RailSimulation sim = MechanicalSimulation(config);
            sim.Whistle(-1); sim.Whistle(99);
            Require(sim.State.robots.TrueForAll(r => !r.evacuating), "Invalid whistle recalled a robot");
            sim.Whistle(1);
            Require(sim.State.selectedRobotIndex == 0 && sim.State.robots[1].evacuating && !sim.State.robots[0].evacuating, "Individual whistle changed selection or recalled both robots");
            sim.Step();
            Require(sim.State.robots[1].boarded && sim.State.robots[0].brain.currentPath.Count == 1 && !sim.State.robots[0].boarded, "Other robot stopped when miner was recalled");
            sim.SelectRobot(1); sim.Whistle();
            Require(!sim.State.robots[0].evacuating, "Whistling a boarded robot recalled another one");
            sim.SelectRobot(0); sim.Whistle();
            Require(sim.State.robots[0].evacuating, "Selected-robot whistle did not recall selected robot");
            RailSimulation departure = MechanicalSimulation(config); departure.State.heat = 10f;
            departure.Whistle(0);
            Require(!departure.State.robots[1].evacuating && departure.Depart() && departure.State.robots.TrueForAll(r => r.evacuating), "Departure failed to recall the remaining robot");
        }

        /// <summary>
        /// For the worker (index 0, wood) and then the miner (index 1, coal), the other robot is
        /// marked boarded. The specialist starts below the furnace with a full 3-unit pack and the
        /// furnace at 20, with two matching resources at (-1,-2) and (1,-2) from the furnace. It
        /// must first wait with the furnace-full status. Two pack upgrades then raise capacity to 5
        /// and switch its target to a resource immediately. Within 40 ticks it must walk off, fill
        /// to 5 and target the furnace again. Two more cases cover a partial unload and a map with
        /// nothing left to gather.
        /// </summary>
        static void CheckWorkTargetRefresh(GameConfig config)
        {
            for (int specialist = 0; specialist < 2; specialist++)
            {
                RailSimulation sim = MechanicalSimulation(config); sim.SelectRobot(specialist);
                sim.State.trees.Clear(); RobotState r = sim.State.robot; sim.State.robots[1 - specialist].boarded = true;
                r.position = sim.State.furnace + Vector2Int.down; r.cargo = 3; r.cargoCoal = specialist == 1 ? 3 : 0; sim.State.heat = 20f; r.targetKind = TargetKind.Furnace;
                for (int i = 0; i < 2; i++)
                    sim.State.trees.Add(new TreeState { id = 100 + i, position = sim.State.furnace + new Vector2Int(i * 2 - 1, -2), resource = specialist == 1 ? ResourceKind.Coal : ResourceKind.Wood });
                sim.SetCarrot(specialist == 0 ? 7 : 5, true);

                // The action text is checked for the furnace-full status phrase as well as the
                // Furnace target.
                sim.Step(); Require(r.targetKind == TargetKind.Furnace && r.action.Contains("Печь заполнена"), "Full pack did not wait at full furnace");
                sim.PlayCard(Give(sim, CardKind.Upgrade, CommandKind.Empty, UpgradeKind.ExpandedPack), -1);
                sim.PlayCard(Give(sim, CardKind.Upgrade, CommandKind.Empty, UpgradeKind.ExpandedPack), -1);
                // The target switch is checked right after the upgrade plays, with no tick in
                // between.
                Require(sim.CargoCapacity == 5 && r.targetKind == TargetKind.Tree && !r.action.Contains("Печь заполнена"), "Pack upgrade kept stale furnace goal/status");
                Vector2Int start = r.position; bool movedTowardResource = false;
                for (int i = 0; i < 40 && r.cargo < 5; i++) { sim.Step(); movedTowardResource |= r.position != start; }
                Require(movedTowardResource && r.cargo == 5 && r.targetKind == TargetKind.Furnace && sim.State.heat == 20f, "Expanded pack did not fill remaining slots before returning to full furnace");
                Require(r.cargoCoal == (specialist == 1 ? 5 : 0), "Expanded gathering broke specialization");
            }

            RailSimulation partial = MechanicalSimulation(config); partial.State.trees.Clear();
            partial.State.robots[1].boarded = true;
            // Heat is 19 and the robot carries 3 wood, so only one unit fits. A tree sits directly
            // below the robot.
            RobotState p = partial.State.robot; p.position = partial.State.furnace + Vector2Int.down; p.cargo = 3; partial.State.heat = 19f; partial.SetCarrot(7, true);
            partial.State.trees.Add(new TreeState { id = 100, position = p.position + Vector2Int.down });
            // After four ticks one wood is unloaded (heat 20, cargo 2), and the half-empty pack
            // must aim at the tree rather than stay at the furnace.
            Step(partial, 4); Require(p.cargo == 2 && partial.State.heat == 20f && p.targetKind == TargetKind.Tree, "Partial unload left half-empty pack pinned to furnace");
            // Four more ticks must harvest the tree, taking cargo back to 3 and the target back to
            // the furnace.
            Step(partial, 4); Require(p.cargo == 3 && !partial.State.trees[0].alive && p.targetKind == TargetKind.Furnace, "Partially unloaded pack failed to resume gathering");

            RailSimulation exhausted = MechanicalSimulation(config); exhausted.State.trees.Clear();
            exhausted.State.robots[1].boarded = true;
            exhausted.State.robot.position = exhausted.State.furnace + Vector2Int.down; exhausted.State.robot.cargo = 1;
            // The pack upgrade raises capacity to 4, so 1 unit of cargo is not a full pack while
            // no resources remain.
            exhausted.PlayCard(Give(exhausted, CardKind.Upgrade, CommandKind.Empty, UpgradeKind.ExpandedPack), -1);
            exhausted.SetCarrot(7, true);
            Step(exhausted, 4);
            // The single wood must still be unloaded: heat goes from 2 to 3 and cargo to 0, with
            // no target left.
            Require(exhausted.State.robot.cargo == 0 && exhausted.State.heat == 3f && exhausted.State.robot.targetKind == TargetKind.None, "Exhausted map prevented unloading a non-full pack");
        }
    }
}
