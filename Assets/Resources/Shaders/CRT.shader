// Placeholder shader: the stand-in engine loads it by name and draws nothing.
// The properties are the ones the game sets (DorsatorScreenFX, CRT pass).
Shader "Hidden/Dorsator/CRT"
{
    Properties
    {
        _Intensity ("Intensity", Float) = 0
        _CrtCurve ("Curve", Float) = 0
        _CrtScan ("Scanlines", Float) = 0
        _CrtMask ("Mask", Float) = 0
        _CrtFringe ("Fringe", Float) = 0
        _CrtScanPitch ("Scan pitch", Float) = 2
        _CrtMaskCell ("Mask cell", Float) = 1
    }
}
