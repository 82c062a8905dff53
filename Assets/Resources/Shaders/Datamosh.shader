// Placeholder shader: the stand-in engine loads it by name and draws nothing.
// The properties are the ones the game sets (DorsatorScreenFX, datamosh pass).
Shader "Hidden/Dorsator/Datamosh"
{
    Properties
    {
        _FeedbackTex ("Feedback", 2D) = "black" {}
        _MoshBlockSize ("Block size", Float) = 1
        _MoshDrag ("Drag", Float) = 0
        _MoshMelt ("Melt", Float) = 0
        _MoshFringe ("Fringe", Float) = 0
        _MoshRate ("Rate", Float) = 0
    }
}
