using UnityEngine;

// Drives the "Dorsator CRT" post chain: datamosh first, then the CRT screen. Both passes run
// in one OnRenderImage so the CRT pass always presents the moshed image — no effect
// stealing the frame from the other. Lives on the main camera; Install() adds it there and the
// runtime tuning lives in the statics below.
[RequireComponent(typeof(Camera))]
public class DorsatorScreenFX : MonoBehaviour
{
    private static readonly int FeedbackID = Shader.PropertyToID("_FeedbackTex");
    private static readonly int AmountID   = Shader.PropertyToID("_DatamoshAmount");

    private static readonly int IntensityID = Shader.PropertyToID("_Intensity");
    private static readonly int CrtCurveID = Shader.PropertyToID("_CrtCurve");
    private static readonly int CrtScanID = Shader.PropertyToID("_CrtScan");
    private static readonly int CrtMaskID = Shader.PropertyToID("_CrtMask");
    private static readonly int CrtFringeID = Shader.PropertyToID("_CrtFringe");
    private static readonly int CrtScanPitchID = Shader.PropertyToID("_CrtScanPitch");
    private static readonly int CrtMaskCellID = Shader.PropertyToID("_CrtMaskCell");
    private static readonly int MoshBlockSizeID = Shader.PropertyToID("_MoshBlockSize");
    private static readonly int MoshDragID = Shader.PropertyToID("_MoshDrag");
    private static readonly int MoshMeltID = Shader.PropertyToID("_MoshMelt");
    private static readonly int MoshFringeID = Shader.PropertyToID("_MoshFringe");
    private static readonly int MoshRateID = Shader.PropertyToID("_MoshRate");

    // Runtime tuning. Statics (not inspector fields) because this component is added at runtime.
    public static bool  CrtEnabled    = true;
    public static bool  MoshEnabled   = true;

    public static float CrtIntensity  = 0.55f;  // CRT strength; zero bypasses the pass
    public static float CrtCurve      = 0.10f;
    public static float CrtScan       = 0.6f;
    public static float CrtMask       = 0.3f;
    public static float CrtFringe     = 0.006f;
    public static float CrtScanPitch  = 3f;
    public static float CrtMaskCell   = 1f;

    public static float MoshBlockSize = 1f;
    public static float MoshDrag      = 0.14f;
    public static float MoshMelt      = 0.9f;
    public static float MoshFringe    = 0.012f;
    public static float MoshRate      = 16f;

    private Material moshMat;
    private Material crtMat;
    private RenderTexture feedback;

    // Adds the component to the main camera if it isn't there yet. No camera -> no-op.
    public static void Install()
    {
        var cam = Camera.main;
        if (cam != null && cam.GetComponent<DorsatorScreenFX>() == null)
            cam.gameObject.AddComponent<DorsatorScreenFX>();
    }

    private void OnEnable()
    {
        // The datamosh samples the camera's depth and motion vectors — request them
        // on the gameplay camera so those textures actually exist.
        if (MoshEnabled)
            GetComponent<Camera>().depthTextureMode |= DepthTextureMode.Depth | DepthTextureMode.MotionVectors;

        var moshShader = Shader.Find("Hidden/Dorsator/Datamosh");
        var crtShader = Shader.Find("Hidden/Dorsator/CRT");

        if (moshShader != null)
            moshMat = new Material(moshShader) { hideFlags = HideFlags.HideAndDontSave };

        if (crtShader != null)
            crtMat = new Material(crtShader) { hideFlags = HideFlags.HideAndDontSave };
    }

    private void OnDisable()
    {
        ReleaseFeedback();
        if (moshMat != null) Destroy(moshMat);
        if (crtMat != null) Destroy(crtMat);
    }

    private void OnRenderImage(RenderTexture src, RenderTexture dst)
    {
        // Dropping the feedback while mosh is off means re-enabling it starts from a fresh seed of
        // the current frame rather than a stale image.
        if (!MoshEnabled) ReleaseFeedback();

        RenderTexture current = src;
        RenderTexture afterMosh = null;
        // The datamosh strength is a global shader float set elsewhere, not one of the statics
        // here; at or below 0.001 the pass is skipped and the feedback texture is kept as it is.
        float amount = Shader.GetGlobalFloat(AmountID);

        if (moshMat != null && MoshEnabled && amount > 0.001f)
        {
            EnsureFeedback(src);
            moshMat.SetTexture(FeedbackID, feedback);
            moshMat.SetFloat(MoshBlockSizeID, MoshBlockSize);
            moshMat.SetFloat(MoshDragID, MoshDrag);
            moshMat.SetFloat(MoshMeltID, MoshMelt);
            moshMat.SetFloat(MoshFringeID, MoshFringe);
            moshMat.SetFloat(MoshRateID, MoshRate);

            afterMosh = RenderTexture.GetTemporary(src.width, src.height, 0, src.format);
            Graphics.Blit(current, afterMosh, moshMat, 0); // pass 0: datamosh
            // The copy must happen before the temporary is released at the end, because afterMosh
            // goes back to the pool and may be reused.
            Graphics.Blit(afterMosh, feedback);            // feed the moshed frame back for the next one
            current = afterMosh;
        }

        if (crtMat != null && CrtEnabled && CrtIntensity > 0.001f)
        {
            crtMat.SetFloat(IntensityID, CrtIntensity);
            crtMat.SetFloat(CrtCurveID, CrtCurve);
            crtMat.SetFloat(CrtScanID, CrtScan);
            crtMat.SetFloat(CrtMaskID, CrtMask);
            crtMat.SetFloat(CrtFringeID, CrtFringe);
            // The pitch is clamped to at least 2 and the mask cell to at least 1, so a tuning
            // value of 0 or 1 never reaches the shader; a CrtScanPitch of 1 is sent as 2.
            crtMat.SetFloat(CrtScanPitchID, Mathf.Max(2f, CrtScanPitch));
            crtMat.SetFloat(CrtMaskCellID, Mathf.Max(1f, CrtMaskCell));

            Graphics.Blit(current, dst, crtMat, 0);
        }
        else
        {
            // Without a CRT pass the frame still has to reach dst, or the camera would present
            // nothing.
            Graphics.Blit(current, dst);
        }

        // Released only after the CRT or plain blit has read it, since current may still point at
        // this texture.
        if (afterMosh != null) RenderTexture.ReleaseTemporary(afterMosh);
    }

    private void EnsureFeedback(RenderTexture src)
    {
        // A resize or format change invalidates the old feedback; it is released so the block
        // below rebuilds and reseeds it at the new size.
        if (feedback != null && (feedback.width != src.width || feedback.height != src.height || feedback.format != src.format))
            ReleaseFeedback();

        if (feedback == null)
        {
            feedback = new RenderTexture(src.width, src.height, 0, src.format)
            {
                name = "_DatamoshFeedback",
                filterMode = FilterMode.Bilinear,
                wrapMode = TextureWrapMode.Clamp,
                hideFlags = HideFlags.HideAndDontSave
            };
            feedback.Create();
            // Seeding with the current frame makes the first moshed frame feed back onto itself
            // instead of onto uninitialised texture contents.
            Graphics.Blit(src, feedback); // seed with the current frame
        }
    }

    private void ReleaseFeedback()
    {
        if (feedback == null) return;
        feedback.Release();
        // Release frees the GPU memory; Destroy removes the object itself, which HideAndDontSave
        // keeps out of normal scene cleanup.
        Destroy(feedback);
        feedback = null;
    }
}
