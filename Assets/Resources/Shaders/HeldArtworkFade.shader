// Placeholder shader: the stand-in engine loads it by name and draws nothing.
Shader "Dorsator/Held Artwork Fade" {}
