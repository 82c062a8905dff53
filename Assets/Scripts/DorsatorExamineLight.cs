using UnityEngine;
using UnityEngine.Rendering.PostProcessing;

/// <summary>
/// Focus theatre while reading an item: a warm key spot favouring the held card, a cold fill on
/// the room, a slight grade dim, a touch more vignette — and nothing when nobody is reading.
/// </summary>
[DisallowMultipleComponent]
public class DorsatorExamineLight : MonoBehaviour {
	const float FadeInResponsiveness = 9f;
	const float FadeOutResponsiveness = 5.5f;
	const float KeyIntensity = 2.2f;
	const float KeySpotAngle = 55f;
	const float FocusedSpotAngle = 47f;
	const float KeyRange = 3f;
	const float FillIntensity = 0.35f;
	const float FillRange = 2f;
	const float DimStops = 0.65f;
	const float VignetteBoost = 0.16f;

	Camera cam;
	CardInteraction interaction;

	GameObject rigRoot;
	Light key, fill;
	Transform keyT;

	ColorGrading grade;
	Vignette vig;

	// Resting values are captured when glow leaves idle and restored when it returns to idle.
	float restExposure, restVignette;

	// The values we last wrote, to tell a foreign intensity change from our own frame's number.
	float lastExposureWrite, lastVignetteWrite;

	// 0 = lights out, 1 = reading.
	float glow;

	/// <summary>
	/// Starts idle, so disabling before any grade write restores nothing.
	/// </summary>
	bool wasIdle = true;

	static readonly Color KeyColor = new(1.00f, 0.88f, 0.72f);     // warm tungsten
	static readonly Color FillColor = new(0.50f, 0.65f, 1.00f);    // cool fill
	static readonly Vector3 KeyLocalPos = new(0.28f, 0.42f, -0.1f);
	static readonly Vector3 FillLocalPos = new(-0.50f, -0.15f, 0.55f);

	void OnEnable() {
		var ppv = DorsatorLook.ResolveGlobalVolume();
		if (ppv != null && ppv.sharedProfile != null) {
			ppv.sharedProfile.TryGetSettings(out grade);
			ppv.sharedProfile.TryGetSettings(out vig);
		}
		// Claim the overrides once so the writes below take effect.
		if (grade != null) grade.postExposure.overrideState = true;
		if (vig != null) vig.intensity.overrideState = true;
	}

	void OnDisable() {
		RestoreGradeOnce();
		glow = 0f;
		if (rigRoot != null) rigRoot.SetActive(false);
	}

	/// <summary>
	/// Runs after every Update, so the key aims at where the card ends up this frame.
	/// </summary>
	void LateUpdate() {
		if (cam == null) cam = Camera.main;
		if (interaction == null) interaction = FindFirstObjectByType<CardInteraction>();
		if (cam == null) return;

		EnsureRig();
		if (rigRoot == null) return;

		var held = interaction != null ? interaction.HeldCard : null;
		bool on = (DorsatorGate.InspectActive || CardPresentationContext.IsReading) && held != null;
		float target = on ? 1f : 0f;
		float resp = target > glow ? FadeInResponsiveness : FadeOutResponsiveness;
		// Frame-rate independent easing: at 60 fps the fade-in closes 1 - e^(-9/60) ≈ 14% of the
		// gap per frame, and the fade-out closes about 8.8%.
		glow = Mathf.Lerp(glow, target, 1f - Mathf.Exp(-resp * Time.deltaTime));
		// Exponential easing never reaches zero by itself, so it is snapped to exactly 0 here;
		// otherwise the idle branch below would never restore the grade.
		if (target == 0f && glow < 0.002f) glow = 0f;

		// Idle: the rig is away and the post values are restored.
		if (glow <= 0f) {
			if (rigRoot.activeSelf) rigRoot.SetActive(false);
			RestoreGradeOnce();
			return;
		}
		if (!rigRoot.activeSelf) rigRoot.SetActive(true);

		// A small swell on the key while it fades in.
		float blink = target > 0f
			? Mathf.Sin(Mathf.Clamp01(glow) * Mathf.PI) * 0.08f
			: 0f;

		// The swell sin(glow·π)·0.08 peaks at glow 0.5, adding 8% to the key, and it is 0 at both
		// ends and while fading out.
		key.intensity = KeyIntensity * glow * (1f + blink);
		key.spotAngle = Mathf.Lerp(KeySpotAngle, FocusedSpotAngle, glow);
		fill.intensity = FillIntensity * glow;

		if (held != null) {
			var dir = held.transform.position - keyT.position;
			// A zero direction has no defined look rotation, so the key keeps its last aim when
			// the card sits on the light.
			if (dir.sqrMagnitude > 1e-6f) keyT.rotation = Quaternion.LookRotation(dir);
		}

		ApplyGrade();
	}

	// While glow runs this overwrites exposure and vignette every frame; a value someone else
	// wrote since our last write becomes the new resting value. Release snaps back to the
	// resting captures.
	void ApplyGrade() {
		if (wasIdle) {
			wasIdle = false;
			restExposure = grade != null ? grade.postExposure.value : 0f;
			restVignette = vig != null ? vig.intensity.value : 0f;
			lastExposureWrite = restExposure;
			lastVignetteWrite = restVignette;
		}

		if (grade != null) {
			if (!Mathf.Approximately(grade.postExposure.value, lastExposureWrite))
				restExposure = grade.postExposure.value; // settled into the profile: rest follows
			// Full glow takes a resting exposure of 0 to -0.65.
			lastExposureWrite = restExposure - DimStops * glow;
			grade.postExposure.value = lastExposureWrite;
		}
		if (vig != null) {
			if (!Mathf.Approximately(vig.intensity.value, lastVignetteWrite))
				restVignette = vig.intensity.value;
			// A resting vignette of 0.3 reaches 0.46 at full glow; the result is capped at 1.
			lastVignetteWrite = Mathf.Clamp01(restVignette + VignetteBoost * glow);
			vig.intensity.value = lastVignetteWrite;
		}
	}

	void RestoreGradeOnce() {
		if (wasIdle) return;
		wasIdle = true;
		if (grade != null) grade.postExposure.value = restExposure;
		if (vig != null) vig.intensity.value = restVignette;
	}

	void EnsureRig() {
		if (rigRoot != null) return;
		rigRoot = new GameObject("[ExamineLight]");
		// Local placement keeps KeyLocalPos and FillLocalPos relative to the camera.
		rigRoot.transform.SetParent(cam.transform, false);
		key = MakeLight("Key", KeyLocalPos, KeyColor, LightType.Spot, KeyRange);
		key.spotAngle = KeySpotAngle;
		keyT = key.transform;
		fill = MakeLight("Fill", FillLocalPos, FillColor, LightType.Point, FillRange);
		// Born inactive; LateUpdate wakes it once glow rises.
		rigRoot.SetActive(false);
	}

	Light MakeLight(string name, Vector3 localPos, Color color, LightType type, float range) {
		var go = new GameObject(name);
		go.transform.SetParent(rigRoot.transform, false);
		go.transform.localPosition = localPos;
		var l = go.AddComponent<Light>();
		l.type = type;
		l.color = color;
		l.range = range;
		l.intensity = 0f;
		l.shadows = LightShadows.None;
		l.renderMode = LightRenderMode.ForcePixel;
		return l;
	}
}
