/*
 * Editor-created asset that bundles the sprites, meshes, outline material and layout numbers used
 * to draw the board and the train. Window, lamp and chimney points are normalized positions on the
 * train sprites, and portrait crops are normalized rectangles. RobotSprite and RobotPortraitCrop
 * turn a RobotKind into the matching sprite and crop, falling back to the generic robot sprite and
 * the worker crop.
 */
using UnityEngine;

namespace EmberRail {

[CreateAssetMenu(menuName="Ember Rail/Art Palette")]
public sealed class ArtPalette : ScriptableObject {
public Sprite robot,tree,coal,enemy,locomotive,passengerCar,automatonCar,nest;
public Sprite miner,rock,hauler,crawler,cultivator,roller,carrotPlant,treeSeedling;
public Sprite conductorPortrait;
public Sprite carrot;
public Mesh passengerVolume,locomotiveVolume;
public Mesh passengerVolumeOutline,locomotiveVolumeOutline;
public Material trainVolumeOutlineMaterial;
[Header("Authored train lighting (normalized sprite coordinates)")]
public bool authoredTrainLighting;
public Sprite[] platformDeckTiles = System.Array.Empty<Sprite>();
public Sprite[] treeVariants = System.Array.Empty<Sprite>();
[Header("Authored characters and props")]
public Sprite[] rockVariants = System.Array.Empty<Sprite>();
public Sprite[] enemyVariants = System.Array.Empty<Sprite>();
public float objectHeight=1.35f;
public float wagonHeight=1.5f;
[Header("Robot portraits (normalized crop, Y from bottom)")]
public bool haulerFlipX=true;
/// <summary>
/// Each Rect is (x, y, width, height) with Y counted from the bottom, so the worker crop spans x
/// 0.06–0.88 and y 0.39–1.00, the upper 61% of the sprite, while the hauler crop stops at y 0.94.
/// </summary>
public Rect workerPortrait=new Rect(0.06f,0.39f,0.82f,0.61f),minerPortrait=new Rect(0.02f,0.38f,0.80f,0.62f),haulerPortrait=new Rect(0.06f,0.24f,0.76f,0.70f),crawlerPortrait=new Rect(0.06f,0.42f,0.88f,0.58f),cultivatorPortrait=new Rect(0.03f,0.36f,0.87f,0.64f),rollerPortrait=new Rect(0.16f,0.34f,0.70f,0.64f);
[Header("Extruded train silhouettes")]
public bool enableTrainVolume=true;
[Range(0.2f,1.2f)]public float trainVolumeDepth=0.8f;
public bool trainVolumeOutline=true;
[Tooltip("Screen-pixel width: remains readable while zooming and turning the camera.")][Range(0.5f,3f)]public float trainVolumeOutlineWidth=1.25f;
public Color trainVolumeOutlineColor=Color.white;
public Vector2[] passengerWindowCenters={new Vector2(0.136f,0.55f),new Vector2(0.37f,0.55f),new Vector2(0.6f,0.55f),new Vector2(0.835f,0.55f)};
public Vector2 passengerWindowSize=new Vector2(0.082f,0.23f);
public Vector2 locomotiveWindowCenter=new Vector2(0.375f,0.53f);
public Vector2 locomotiveWindowSize=new Vector2(0.075f,0.12f);
public Vector2 locomotiveLamp=new Vector2(0.89f,0.75f);
public Vector2 locomotiveChimney=new Vector2(0.765f,0.96f);
/// <summary>
/// Only Miner has a fallback: Unity's object-to-bool test returns robot when miner is unassigned.
/// Hauler, Crawler, Cultivator and Roller return their own field even if it is empty, and Worker or
/// any unlisted kind gets robot.
/// </summary>
public Sprite RobotSprite(RobotKind kind){return kind==RobotKind.Miner?(miner?miner:robot):kind==RobotKind.Hauler?hauler:kind==RobotKind.Crawler?crawler:kind==RobotKind.Cultivator?cultivator:kind==RobotKind.Roller?roller:robot;}
/// <summary>
/// Same branching as RobotSprite, so Worker and any unlisted kind use workerPortrait.
/// </summary>
public Rect RobotPortraitCrop(RobotKind kind){return kind==RobotKind.Miner?minerPortrait:kind==RobotKind.Hauler?haulerPortrait:kind==RobotKind.Crawler?crawlerPortrait:kind==RobotKind.Cultivator?cultivatorPortrait:kind==RobotKind.Roller?rollerPortrait:workerPortrait;}
}
}
