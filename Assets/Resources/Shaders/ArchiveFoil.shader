// Placeholder shader: the stand-in engine loads it by name and draws nothing.
// The properties are the ones the game sets or asks about (TradingCardMaterialFactory).
Shader "Dorsator/Archive Foil"
{
    Properties
    {
        _Color ("Color", Color) = (1,1,1,1)
        _GoldColor ("Gold", Color) = (1,1,1,1)
        _Metallic ("Metallic", Float) = 0
        _Glossiness ("Smoothness", Float) = 0
        _FoilStrength ("Foil strength", Float) = 0
        _PrismStrength ("Prism strength", Float) = 0
        _FoilScale ("Foil scale", Float) = 1
        _FoilSpeed ("Foil speed", Float) = 0
        _FoilPhase ("Foil phase", Float) = 0
        _FoilEmission ("Foil emission", Float) = 0
        _TypeDirection ("Type direction", Vector) = (0,0,0,0)
        _DataDensity ("Data density", Float) = 0
        _NetworkStrength ("Network strength", Float) = 0
        _ArchiveAge ("Archive age", Float) = 0
        _ReadLater ("Read later", Float) = 0
        _Location ("Location", Float) = 0
    }
}
