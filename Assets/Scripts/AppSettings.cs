/*
 * Plain serializable container of settings values, grouped by inspector headers into graphics,
 * display, gameplay and visual options, with field initializers supplying the defaults for a new
 * instance.
 */
using System;
using UnityEngine;

[Serializable]
public class AppSettings
{
    public bool truePerspective = false;
    [Header("Graphics")]
    public int graphicsQuality;
    public bool customGraphics;
    public int shadowQuality;
    public int shadowDetail;
    public int edgeSmoothing;
    public bool detailedLighting;
    public bool hdr;

    /// <summary>
    /// Each of these eight effect switches is declared without an initializer, so each starts as
    /// false on a new instance.
    /// </summary>
    public bool colorGrading, bloom, ambientOcclusion, depthOfField, filmGrain, crt, glitch, dust;

    [Header("Display")]
    public bool fullscreen = true;
    public int resolutionIndex = -1;
    public int resolutionLimit = 1920;
    public int displayScale = 100;
    public float shadowDistance = 25f;
    public int pixelLights = 2;
    public int targetFrameRate = 60;
    public bool enableVSync = true;

    [Header("Gameplay")]
    public float mouseSensitivity = 2.0f;
    public float movementSpeed = 5.0f;

    [Header("Visual")]
    public bool showMinimap = true;
}
