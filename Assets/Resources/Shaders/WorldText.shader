// Placeholder shader: the stand-in engine loads it by name and draws nothing.
// The properties are the ones the game sets or fades (DorsatorUI.WorldText, HeldArtworkFade).
Shader "Dorsator/World Text"
{
    Properties
    {
        _MainTex ("Font atlas", 2D) = "white" {}
        _Color ("Color", Color) = (1,1,1,1)
    }
    SubShader
    {
        Tags { "Queue" = "Transparent" }
    }
}
