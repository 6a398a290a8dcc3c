/*
 * Lets the local player switch voxel excavation on and off for each world session by intercepting
 * digging calls in the tunneling assembly with Harmony patches. Install resets the session, binds
 * config, checks the target signatures, installs the companion patches and adds this component so
 * that Update can watch the hotkey. Every patch first calls EnsureSession, which turns tunneling
 * off whenever the world/player identity changes. While tunneling is off for the local player,
 * pickaxe voxel damage is routed to native surface mining instead of upstream Dig.
 */
using System;
using System.Reflection;
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;
using HarmonyLib;
using UnityEngine;
namespace TunnelheimBuildingFix;
internal sealed class ExcavationMode : MonoBehaviour {
 /// <summary>
 /// This is shared by all the static members, and each read of Enabled goes through EnsureSession,
 /// so a session change resets the flag before it is used.
 /// </summary>
 static readonly ExcavationSessionState session=new();
 static bool tunnelingEnabled{get=>session.Enabled;set=>session.SetExplicit(value);}
 internal static bool Enabled{get{EnsureSession();return tunnelingEnabled;}}
 static ConfigEntry<KeyboardShortcut>? toggleKey;
 static MethodInfo? worldIdentity=null;
 /// <summary>
 /// Counts the VoxelChunk.Damage calls on this thread that qualified for native mining;
 /// ThreadStatic keeps counts on different threads apart.
 /// </summary>
 [ThreadStatic]static int voxelDamageDepth;
 static readonly ManualLogSource Log=BepInEx.Logging.Logger.CreateLogSource("Tunnelheim excavation mode");
 internal static void Install(BepInEx.BaseUnityPlugin plugin,Assembly upstream,Harmony harmony){
  session.Reset();
  if(plugin.Config.Bind("Excavation","EnabledOnStart",false,"Deprecated and ignored: every new local player/world session starts OFF. Press F4 to opt in. Config reload does not change an active session.").Value)Log.LogWarning("Legacy EnabledOnStart=true is ignored; excavation starts OFF and requires explicit F4 opt-in.");
  // The session identity depends on the world UID, so a missing method throws here before any
  // patch is applied.
  worldIdentity=AccessTools.Method(typeof(ZNet),"GetWorldUID")??throw new Exception("Missing world identity for safe excavation sessions");
  toggleKey=plugin.Config.Bind("Excavation","ToggleKey",new KeyboardShortcut(KeyCode.F4),"Default F4 approved after local keybind audit; configurable. Choose an unused shortcut to toggle only this local player's excavation interception.");
  var pickaxe=CompatibilityGuard.Require(upstream.GetType("ValheimTunneling.PickaxeDigPatch"),"Prefix",typeof(bool),new[]{typeof(Vector3),typeof(GameObject),typeof(Character),typeof(ItemDrop.ItemData),typeof(GameObject).MakeByRefType()},new[]{"hitPoint","prefab","character","weapon","__result"});
  var dig=CompatibilityGuard.Require(upstream.GetType("ValheimTunneling.VoxelWorld"),"Dig",typeof(void),new[]{typeof(Character),typeof(Vector3),typeof(Vector3),typeof(TerrainOp),typeof(ItemDrop.ItemData)},new[]{"attacker","point","swingDir","op","weapon"});
  NativeSurfaceSync.Install(plugin,upstream,harmony);HoeMode.Install(upstream,harmony);
  // The finalizer runs even when Damage throws, so the depth is always decremented and the
  // exception is passed on unchanged.
  harmony.Patch(AccessTools.Method(upstream.GetType("ValheimTunneling.VoxelChunk"),"Damage"),prefix:new(typeof(ExcavationMode),nameof(BeginVoxelDamage)),finalizer:new(typeof(ExcavationMode),nameof(EndVoxelDamage)));
  harmony.Patch(dig,new HarmonyMethod(typeof(ExcavationMode),nameof(AllowExcavation)));
  harmony.Patch(pickaxe,new HarmonyMethod(typeof(ExcavationMode),nameof(BypassDig)));
  plugin.gameObject.AddComponent<ExcavationMode>();
  Log.LogInfo("Installed local excavation mode; tunnelingEnabled="+tunnelingEnabled+"; hotkey="+toggleKey.Value);
 }
 static bool EnsureSession(){
  var player=Player.m_localPlayer;var identity="";
  // The identity looks like "worldUid:playerId:instanceId"; without a player or ZNet it stays
  // empty, so leaving a world also counts as a change.
  if(player!=null&&worldIdentity!=null&&ZNet.instance!=null)identity=Convert.ToInt64(worldIdentity.Invoke(ZNet.instance,null)).ToString()+":"+player.GetPlayerID()+":"+player.GetInstanceID();
  if(!session.Observe(identity))return false;
  RoutePlanner.Close();
  Log.LogInfo("New local player/world session: tunneling OFF; explicit F4 opt-in required.");
  if(player!=null&&MessageHud.instance!=null)player.Message(MessageHud.MessageType.Center,"Tunneling OFF - press F4 to enable excavation");
  return true;
 }
 /// <summary>
 /// Other characters keep upstream behaviour; only the local player with tunneling disabled is off.
 /// </summary>
 static bool IsLocalOff(Character? c){EnsureSession();return ExcavationPolicy.IsLocalOff(tunnelingEnabled,Player.m_localPlayer!=null,c==Player.m_localPlayer);}
 /// <summary>
 /// Returning false skips upstream Dig, and native mining happens only inside a qualifying Damage
 /// call, so other callers of Dig are simply suppressed.
 /// </summary>
 static bool AllowExcavation(Character attacker,Vector3 point,TerrainOp op,ItemDrop.ItemData weapon){if(!IsLocalOff(attacker))return true;if(voxelDamageDepth>0)NativeSurfaceSync.MineSurface(attacker,point,op,weapon);return false;}
 /// <summary>
 /// Skipping the upstream prefix and setting its result to true lets the original dig go ahead.
 /// </summary>
 static bool BypassDig(Character character,ref bool __result){if(!IsLocalOff(character))return true;__result=true;return false;}
 /// <summary>
 /// __state records whether the depth was incremented, so that the finalizer undoes exactly that.
 /// </summary>
 static void BeginVoxelDamage(HitData? hit,out bool __state){__state=hit!=null&&IsLocalOff(hit.GetAttacker())&&hit.m_damage.m_pickaxe>0f&&!hit.m_ranged;if(__state)voxelDamageDepth++;}
 static Exception? EndVoxelDamage(Exception? __exception,bool __state){if(__state)voxelDamageDepth--;return __exception;}
 internal static void SetEnabled(bool value){EnsureSession();tunnelingEnabled=value;Log.LogInfo("Local tunneling="+(value?"ON":"OFF; native mining"));if(Player.m_localPlayer!=null)Player.m_localPlayer.Message(MessageHud.MessageType.Center,value?"Tunneling ON":"Tunneling OFF - native mining and exterior hoe");}
 void Update(){
  // A session change has just forced tunneling off, so the hotkey is not read until the next
  // frame.
  if(EnsureSession())return;
  // The hotkey is ignored when it is unbound or while the console, chat, menu or a text input has
  // focus.
  if(toggleKey==null||toggleKey.Value.MainKey==KeyCode.None||Player.m_localPlayer==null||Console.IsVisible()||(Chat.instance!=null&&Chat.instance.HasFocus())||Menu.IsVisible()||TextInput.IsVisible())return;
  if(toggleKey.Value.IsDown())SetEnabled(!tunnelingEnabled);
 }
}
internal static class ExcavationPolicy {
 internal static bool IsLocalOff(bool enabled,bool localPlayerExists,bool samePlayer)=>!enabled&&localPlayerExists&&samePlayer;
}
