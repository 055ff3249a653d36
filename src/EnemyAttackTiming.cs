/*
 * Predicts whether and when an enemy's next attack lands on the passenger section, taking into
 * account how far the train moves before that tick. Progress turns the remaining tick count into a
 * 0–1 fraction.
 */
using UnityEngine;

namespace EmberRail {

/// <summary>
/// Shared prediction of the synchronous enemy attack wave; separate from controller rendering.
/// </summary>
public static class EnemyAttackTiming {
/// <summary>
/// True when the cell is within Manhattan distance 1 of a passenger rail cell inside the grid. With
/// passenger cells 8–11 on row 7, (12,7) and (9,8) pass but (12,8) does not.
/// </summary>
public static bool InPassengerRange(GameConfig config,Vector2Int position,int trainOffset){
int passengerStart=TrainLayout.PassengerStart(config,trainOffset);
int platformStart=TrainLayout.PlatformStart(config,trainOffset);
int rail=TrainLayout.RailY(config);
for(int x=passengerStart;x<platformStart;x++){
if(x>=0&&x<config.width&&Mathf.Abs(position.x-x)+Mathf.Abs(position.y-rail)<=1)return true;
}
return false;
}

public static int TicksRemaining(GameConfig config,SimSnapshot state,EnemyState enemy){
if(config==null||state==null||enemy==null||!enemy.alive||state.status!=RunStatus.Playing||state.preparing||state.journeyReady||enemy.position.x<state.collapsedColumns||!InPassengerRange(config,enemy.position,state.trainOffset))return -1;
int interval=Mathf.Max(1,config.enemyAttackTicks);
// Attacks fall on multiples of the interval: with interval 4, tick 10 gives 2 (attack at tick 12),
// and tick 12 gives 4, so the result is never 0.
int untilAttack=interval-Mathf.Max(0,state.tick)%interval;
// Enemies left of this column return -1: with stopTicks 240 and an attack due at tick 252, columns
// below 12 are excluded.
int forwardLimit=Mathf.Clamp(state.tick+untilAttack-config.stopTicks,0,config.width);
if(enemy.position.x<forwardLimit)return -1;
// Columns the train moves before the attack. When departing, this is all untilAttack ticks.
// Otherwise it counts the ticks from the later of stopTicks and tick+1 up to the attack: stopTicks
// 240, tick 250 and attack 252 give 1.
int shiftByAttack=state.departing?untilAttack:Mathf.Max(0,state.tick+untilAttack-Mathf.Max(config.stopTicks,state.tick+1));
if(!InPassengerRange(config,enemy.position,state.trainOffset+shiftByAttack))return -1;
return untilAttack;
}

public static float Progress(GameConfig config,SimSnapshot state,EnemyState enemy,float tickFraction){
int remaining=TicksRemaining(config,state,enemy);
if(remaining<0)return 0;
// With interval 4, 2 ticks left and tickFraction 0.5, the result is 1-(2-0.5)/4 = 0.625.
return Mathf.Clamp01(1f-(remaining-Mathf.Clamp01(tickFraction))/Mathf.Max(1f,config.enemyAttackTicks));
}
}
}
