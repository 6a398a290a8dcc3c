/*
 * Decides each frame whether the planner captures input. Hiding the planner, losing focus or
 * opening other UI resets it. Modal mode always captures, and otherwise each fresh press of the
 * toggle flips capture, because a release must arm it first.
 */
namespace TunnelheimBuildingFix;

internal sealed class PlannerCaptureState
{
    private bool armed,modeKnown,lastModal;
    private int releaseFrames;
    internal bool Capturing{get;private set;}
    internal bool Draining{get;private set;}
    internal bool Blocking=>Capturing||Draining;
    internal void Tick(bool visible,bool focused,bool otherUi,bool modal,bool held,bool mouseHeld)
    {
        bool wasCapturing=Capturing;
        if(!visible||!focused||otherUi){Capturing=false;armed=false;modeKnown=false;}
        else
        {
            if(!modeKnown||lastModal!=modal){Capturing=false;armed=false;modeKnown=true;lastModal=modal;}
            if(modal)Capturing=true;
            else if(!held)armed=true;
            else if(armed){Capturing=!Capturing;armed=false;}
        }
        if(wasCapturing&&!Capturing){Draining=true;releaseFrames=2;}
        if(Draining&&!Capturing&&!mouseHeld)
        {
            // Blocking outlasts capture: once capture ends and the mouse is up, this decrements 2
            // to 1 in that tick and 1 to 0 in the next, and Draining clears on the third tick.
            if(releaseFrames>0){releaseFrames--;return;}
            Draining=false;
        }
    }
    internal void Suspend(){if(Capturing){Draining=true;releaseFrames=2;}Capturing=false;armed=false;modeKnown=false;}
}
