/*
 * Keeps the excavation flag for one session identity and forces it off whenever a different
 * identity is observed.
 */
namespace TunnelheimBuildingFix;
internal sealed class ExcavationSessionState {
 string identity="";
 internal bool Enabled{get;private set;}
 internal bool Observe(string? current){current??="";if(current==identity)return false;identity=current;Enabled=false;return true;}
 internal void SetExplicit(bool value){Enabled=value;}
 internal void Reset(){identity="";Enabled=false;}
}
