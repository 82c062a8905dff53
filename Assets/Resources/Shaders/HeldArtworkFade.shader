// Placeholder shader: the stand-in engine loads it by name and draws nothing.
// The property is the one the game fades (HeldArtworkFade).
Shader "Dorsator/Held Artwork Fade"
{
    Properties
    {
        _Color ("Color", Color) = (1,1,1,1)
    }
}
