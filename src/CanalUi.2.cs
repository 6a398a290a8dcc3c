using System.Collections.Generic;
using System.Linq;
using BepInEx;
using UnityEngine;
namespace TunnelheimBuildingFix;
internal static class CanalUi {
 static readonly List<Texture2D> textures=new(); static GUISkin skin; static GUIStyle section,muted,primary,danger,marker;
 static readonly Color Gold=new(.87f,.72f,.42f),Text=new(.91f,.87f,.76f);
 internal static string FontName=>skin!=null&&skin.font!=null?skin.font.name:"default";
 /// <summary>
 /// Each texture is 16x16 with a one-pixel border on every edge. Inner pixels get a tiny tint from
 /// (x*7+y*3)%5 times .002, so each channel rises by at most .008. Every texture is kept in the
 /// list so Release can destroy it.
 /// </summary>
 static Texture2D Texture(Color fill,Color border){var t=new Texture2D(16,16,TextureFormat.RGBA32,false){name="Companion UI",hideFlags=HideFlags.HideAndDontSave,filterMode=FilterMode.Point};for(int y=0;y<16;y++)for(int x=0;x<16;x++){bool edge=x<1||y<1||x>14||y>14;float r=((x*7+y*3)%5)*.002f;t.SetPixel(x,y,edge?border:new Color(fill.r+r,fill.g+r,fill.b+r,fill.a));}t.Apply();textures.Add(t);return t;}
 /// <summary>
 /// Normal and onNormal take the given background and text color. Every hover, active and focused
 /// state, on or off, takes the hover background with white text.
 /// </summary>
 static void Paint(GUIStyle s,Texture2D normal,Texture2D hover,Color color){foreach(var state in new[]{s.normal,s.onNormal}){state.background=normal;state.textColor=color;}foreach(var state in new[]{s.hover,s.active,s.focused,s.onHover,s.onActive,s.onFocused}){state.background=hover;state.textColor=Color.white;}}
 internal sealed class Scope:System.IDisposable {
  readonly GUISkin previous;readonly Color color,background,content;
  /// <summary>
  /// Saves the caller's skin and colors before changing them, then forces all three tints to white
  /// so the textures show their own colors. Dispose puts back exactly what was saved, so it is
  /// meant for use in a using block around IMGUI drawing.
  /// </summary>
  internal Scope(){previous=GUI.skin;color=GUI.color;background=GUI.backgroundColor;content=GUI.contentColor;Ensure();GUI.skin=skin!;var white=Color.white;GUI.contentColor=white;GUI.backgroundColor=white;GUI.color=white;}
  public void Dispose(){GUI.skin=previous;GUI.color=color;GUI.backgroundColor=background;GUI.contentColor=content;}
 }
 /// <summary>
 /// Builds the shared skin once, and only while skin is null, so later calls are cheap; Release
 /// sets it back to null so the next Scope rebuilds it. Among fonts whose name contains "Averia",
 /// plain faces rank first, then Bold, then Italic, and a name with "Regular" wins a tie. If none
 /// is found, the copied default font stays.
 /// </summary>
 static void Ensure(){if(skin!=null)return;skin=Object.Instantiate(GUI.skin);skin.hideFlags=HideFlags.HideAndDontSave;var matches=Resources.FindObjectsOfTypeAll<Font>().Where(f=>f.name.IndexOf("Averia",System.StringComparison.OrdinalIgnoreCase)>=0);var regular=matches.OrderBy(f=>f.name.IndexOf("Italic",System.StringComparison.OrdinalIgnoreCase)>=0?3:f.name.IndexOf("Bold",System.StringComparison.OrdinalIgnoreCase)>=0?2:0).ThenBy(f=>f.name.IndexOf("Regular",System.StringComparison.OrdinalIgnoreCase)<0?1:0).FirstOrDefault();if(regular!=null)skin.font=regular;
  var panel=Texture(new(.075f,.067f,.052f,.98f),new(.42f,.34f,.19f));var button=Texture(new(.2f,.16f,.105f,.99f),new(.43f,.35f,.2f));var hover=Texture(new(.34f,.26f,.13f),Gold);var quitHovered=Texture(new(.25f,.1f,.075f),new(.58f,.29f,.2f));var quitHover=Texture(new(.39f,.15f,.09f),new(.85f,.44f,.25f));
  skin.window=new GUIStyle(skin.window){font=skin.font,fontSize=22,fontStyle=FontStyle.Bold,alignment=TextAnchor.UpperCenter,padding=new(16,16,42,14),border=new(2,2,2,2)};Paint(skin.window,panel,panel,Gold);
  skin.label=new GUIStyle(skin.label){font=skin.font,fontSize=15,wordWrap=true,richText=false,padding=new(2,2,3,3),margin=new(2,2,2,3)};skin.label.normal.textColor=Text;
  skin.button=new GUIStyle(skin.button){font=skin.font,fontSize=15,wordWrap=true,alignment=TextAnchor.MiddleCenter,padding=new(8,8,7,7),margin=new(3,3,4,4),border=new(2,2,2,2),fixedHeight=0f};Paint(skin.button,button,hover,Text);
  skin.box=new GUIStyle(skin.box){padding=new(8,8,6,6),border=new(2,2,2,2)};Paint(skin.box,panel,panel,Text);
  var track=Texture(new(.12f,.1f,.07f),new(.36f,.29f,.16f));var thumb=Texture(Gold,new(.95f,.84f,.57f));
  skin.horizontalSlider=new GUIStyle(skin.horizontalSlider){fixedHeight=8,margin=new(8,8,10,10),border=new(2,2,2,2)};Paint(skin.horizontalSlider,track,track,Text);
  skin.horizontalSliderThumb=new GUIStyle(skin.horizontalSliderThumb){fixedWidth=15,fixedHeight=20,overflow=new(0,0,6,6),border=new(2,2,2,2)};Paint(skin.horizontalSliderThumb,thumb,hover,Text);
  skin.verticalScrollbar=new GUIStyle(skin.verticalScrollbar){fixedWidth=12,border=new(1,1,1,1)};Paint(skin.verticalScrollbar,track,track,Text);
  skin.verticalScrollbarThumb=new GUIStyle(skin.verticalScrollbarThumb){fixedWidth=12,border=new(1,1,1,1)};Paint(skin.verticalScrollbarThumb,button,hover,Text);
  section=new GUIStyle(skin.label){fontSize=16,fontStyle=FontStyle.Bold,margin=new(2,2,12,5)};section.normal.textColor=Gold;
  muted=new GUIStyle(skin.label){fontSize=13};muted.normal.textColor=new(.73f,.71f,.64f);
  primary=new GUIStyle(skin.button){fontStyle=FontStyle.Bold};Paint(primary,hover,button,Gold);
  danger=new GUIStyle(skin.button);Paint(danger,quitHovered,quitHover,new(1,.81f,.7f));
  // The marker text uses a pink color that differs from every other style here.
  marker=new GUIStyle(skin.box){font=skin.font,fontSize=15,alignment=TextAnchor.MiddleCenter};Paint(marker,panel,panel,new(1,.55f,.95f));
 }
 internal static void Section(string text){GUILayout.Label(text,section);}
 internal static void Hint(string text){GUILayout.Label(text,muted);}
 internal static bool Primary(string text){return GUILayout.Button(text,primary);}
 internal static bool Danger(string text){return GUILayout.Button(text,danger);}
 internal static void Marker(Rect rect,string text){GUI.Label(rect,text,marker);}
 /// <summary>
 /// Destroys every created texture and the skin, and clears the derived styles so none of them
 /// points at destroyed objects. Calling it twice is harmless, because the list is emptied and the
 /// null checks skip what is already gone.
 /// </summary>
 internal static void Release(){foreach(var texture in textures)if(texture!=null)Object.Destroy(texture);textures.Clear();if(skin!=null)Object.Destroy(skin);skin=null;marker=null;danger=null;primary=null;muted=null;section=null;}
}
