/*
 * Manages hand-carried spot lamps. Each frame Update reads keys, mouse and gamepad, then routes to
 * grab, spawn, place, cancel or remove; a carried lamp is parented to the main camera, and its
 * brightness and colour dial change while it is held. Placing, cancelling and removing each write
 * the layout through SaveLamps, and Start rebuilds it through LoadLamps; a file that cannot be
 * read, or came from a newer build, blocks all later saves. DorsatorLampColor turns the saved dial
 * into a colour, and DorsatorWorldLight separately makes one light breathe around its resting
 * intensity.
 */
using System.Collections.Generic;
using System.IO;
using UnityEngine;

/// <summary>
/// Hand-carried lamps: a dark stick with a spot head. L grabs the lamp you're looking at or
/// spawns one in your hand (not while holding a card); LMB also grabs the aimed lamp. Wheel
/// changes brightness while held, horizontal scroll changes colour. L/LMB put it down; cancel
/// returns it; Q removes. Layout saves to lamps.json.
/// </summary>
[DefaultExecutionOrder(-30)]
public class DorsatorLamps : MonoBehaviour {
	/// <summary>
	/// Set in Awake and cleared in OnDestroy only if it still points here, so IsCarryingLamp reads
	/// false when no lamp manager exists.
	/// </summary>
	static DorsatorLamps instance;
	public static bool IsCarryingLamp => instance != null && instance.carried != null;

	const float GrabRange = 6f;

	/// <summary>
	/// Can hold destroyed lamps, which Unity compares equal to null; LampCount skips them and
	/// TrySpawnIntoHand prunes them before checking the limit.
	/// </summary>
	readonly List<Transform> lamps = new();
	/// <summary>
	/// Dial per lamp transform, clamped to [-1, 1], where 0 is neutral white; BuildLamp seeds 0,
	/// and removal or a cancelled new lamp deletes the entry.
	/// </summary>
	readonly Dictionary<Transform, float> lampColorDials = new();
	Transform carried;
	/// <summary>
	/// Pose at the start of a carry, so CancelCarried can put a picked-up lamp back exactly where
	/// it was.
	/// </summary>
	Vector3 carryOriginPosition;
	Quaternion carryOriginRotation;
	/// <summary>
	/// True only for a lamp spawned into the hand; CancelCarried destroys such a lamp instead of
	/// restoring it.
	/// </summary>
	bool carriedWasNew;
	CardInteraction interaction;
	static readonly Color LampColor = Color.white;

	// Walking around with the light in hand should not rewrite lamps.json every few seconds.
	// Placement, cancel and removal are the real state changes.
	[System.Serializable] private class LampPose {
		/// <summary>
		/// The fallback intensity of 4 and white colour match the beam BuildLamp creates.
		/// </summary>
		public Vector3 pos; public Quaternion rot; public float colorDial; public float intensity = 4f;
		public Color color = Color.white;
	}
	[System.Serializable] private class LampSave {
		/// <summary>
		/// Checked by DorsatorSave.IsFromTheFuture on load to refuse files from newer builds.
		/// </summary>
		public int version = 1;
		public List<LampPose> lamps = new();
	}

	public int LampCount {
		get {
			int count = 0;
			foreach (var lamp in lamps) if (lamp != null) count++;
			return count;
		}
	}

	/// <summary>
	/// Read fresh on every call, so the limit follows the current exhibition state.
	/// </summary>
	public int LampLimit => GalleryProgression.LampLimit(ExhibitionState.Current);

	void Awake() => instance = this;
	void OnDestroy() { if (instance == this) instance = null; }

	/// <summary>
	/// Creates at most one persistent host, and raises pixelLightCount to at least 10 without
	/// lowering a higher setting, since each lamp beam is a ForcePixel light.
	/// </summary>
	internal static void Install() {
		if (FindFirstObjectByType<DorsatorLamps>() != null) return;
		var go = new GameObject("[DorsatorLamps]");
		DontDestroyOnLoad(go);
		go.AddComponent<DorsatorLamps>();
		QualitySettings.pixelLightCount = Mathf.Max(QualitySettings.pixelLightCount, 10);
	}

	void Start() {
		LoadLamps();
	}

	void Update() {
		// Nothing in Update runs while input is blocked or the parcel tool owns it, including Q
		// removal.
		if (DorsatorGate.WorldInputBlocked || ArtParcelTool.OwnsInput) return;
		var cam = Camera.main;
		if (cam == null) return;

		if (interaction == null) interaction = FindFirstObjectByType<CardInteraction>();
		bool holdingCard = interaction != null && interaction.HeldCard != null;

		// The gamepad lamp button only fires with empty hands and nothing carried, so on a gamepad
		// it spawns or grabs but never places; placing goes through interact or tool.
		bool lampPressed = GamepadInput.LampPressed && !holdingCard && carried == null;
		// Order: a held card flashes a hint and stops; a carried lamp is placed; otherwise the
		// aimed lamp is grabbed, falling back to spawning one. Each lamp action that returns early
		// also stamps the frame into DorsatorGate.DeliveryOrderClosedFrame.
		if (Input.GetKeyDown(KeyCode.L) || lampPressed) {
			if (holdingCard) {
				DorsatorHints.Flash(GameCopy.Get("DorsatorLamps.hands_full_put_it_down_first"), 2.5f);
				return;
			}
			if (carried != null) {
				PlaceCarried();
			} else if (!TryGrabAimed(cam)) {
				TrySpawnIntoHand(cam);
			}
			DorsatorGate.DeliveryOrderClosedFrame = Time.frameCount;
			return;
		}

		if (carried != null) {
			// Cancel is ignored when the menu button is also down or Esc was already claimed this
			// frame; claiming it marks Esc as used for the rest of the frame.
			if (GamepadInput.CancelPressed && !GamepadInput.MenuPressed && !DorsatorGate.EscClaimedThisFrame) {
				DorsatorGate.ClaimEsc();
				CancelCarried();
				DorsatorGate.DeliveryOrderClosedFrame = Time.frameCount;
				return;
			}
			DorsatorHints.Show("lamp", GameCopy.Get(GamepadInput.Active ? "DorsatorLamps.controller_held" : "DorsatorLamps.l_lmb_set_lamp_brightness_color_q_remove"), 9);
			// Wheel brightens.
			float scroll = Input.GetAxis("Mouse ScrollWheel") + GamepadInput.HeightAxis * Time.deltaTime;
			if (Mathf.Abs(scroll) > 0.001f) {
				var l = carried.GetComponentInChildren<Light>();
				if (l != null) {
					l.intensity = Mathf.Clamp(l.intensity + scroll * 4f, 0.5f, 12f);
					DorsatorAudio.PlayCue(DorsatorSfxCue.LampAdjust, carried.position, 0.25f, 1f);
					DorsatorHints.Flash(GameCopy.Format("DorsatorLamps.lamp_brightness_beam_intensity_0_0", l.intensity), 0.8f);
				}
			}
			// Horizontal scroll repaints the colour in HCL.
			float hScroll = Input.mouseScrollDelta.x + GamepadInput.FrameStep * 0.5f;
			if (Mathf.Abs(hScroll) > 0.001f) {
				float dial = lampColorDials.TryGetValue(carried, out float existing) ? existing : 0f;
				dial = DorsatorLampColor.Step(dial, hScroll, HorizontalColorSensitivity);
				lampColorDials[carried] = dial;
				var l = carried.GetComponentInChildren<Light>();
				if (l != null) l.color = DorsatorLampColor.Evaluate(dial);
				DorsatorAudio.PlayCue(DorsatorSfxCue.LampAdjust, carried.position, 0.25f, 1.05f);
				DorsatorHints.Flash(DorsatorLampColor.IsNeutral(dial)
					? GameCopy.Get("DorsatorLamps.lamp_color_neutral_white")
					: GameCopy.Format("DorsatorLamps.lamp_color_hcl_dial_0_00_0_00", dial), 0.8f);
			}
			if (Input.GetMouseButtonDown(0) || GamepadInput.InteractPressed || GamepadInput.ToolPressed) {
				PlaceCarried();
				DorsatorGate.DeliveryOrderClosedFrame = Time.frameCount;
				return;
			}
		} else if (!holdingCard && (Input.GetMouseButtonDown(0) || GamepadInput.InteractPressed)) {
			if (TryGrabAimed(cam)) {
				DorsatorGate.DeliveryOrderClosedFrame = Time.frameCount;
				return;
			}
		}

		// Q works only while carrying; the lamp leaves the list and the dial map before it is
		// destroyed, and then the layout is saved.
		if (carried != null && Input.GetKeyDown(KeyCode.Q)) {
			lamps.Remove(carried);
			lampColorDials.Remove(carried);
			Destroy(carried.gameObject);
			carried = null;
			DorsatorAudio.PlayUi(DorsatorSfxCue.LampRemove, 0.55f, 1f);
			DorsatorHints.Hide("lamp");
			DorsatorHints.Flash(GameCopy.Get("DorsatorLamps.lamp_removed"), 2.5f);
			SaveLamps();
		}
	}

	/// <summary>
	/// Detaches while keeping the world pose; carried must be null before SaveLamps, which skips
	/// the carried lamp, or the placed lamp would be missing from the file.
	/// </summary>
	void PlaceCarried() {
		DorsatorAudio.PlayCue(DorsatorSfxCue.LampPlace, carried.position, 0.5f, 1f);
		carried.SetParent(null, true);
		DorsatorHints.Hide("lamp");
		DorsatorHints.Flash(GameCopy.Get("DorsatorLamps.lamp_set"), 2.5f);
		carried = null;
		SaveLamps();
	}

	// Cancel abandons only this unfinished carry. A lamp picked up returns to its pose before
	// the carry; a newly spawned lamp has nothing to return to and is removed.
	void CancelCarried() {
		if (carriedWasNew) {
			lamps.Remove(carried);
			lampColorDials.Remove(carried);
			Destroy(carried.gameObject);
		} else {
			carried.SetParent(null, true);
			carried.SetPositionAndRotation(carryOriginPosition, carryOriginRotation);
		}
		carried = null;
		DorsatorHints.Hide("lamp");
		DorsatorHints.Flash(GameCopy.Get("DorsatorLamps.controller_cancelled"), 2.5f);
		SaveLamps();
	}

	const float HorizontalColorSensitivity = 0.45f;

	/// <summary>
	/// Hits triggers too, because the lamp head's collider is a trigger; a hit anywhere under a
	/// DorsatorLampMarker counts, while any other collider in front blocks the grab.
	/// </summary>
	bool TryGrabAimed(Camera cam) {
		if (!Physics.Raycast(cam.transform.position, cam.transform.forward, out var hit, GrabRange,
				Physics.DefaultRaycastLayers, QueryTriggerInteraction.Collide)) return false;
		var hitMarker = hit.collider.GetComponentInParent<DorsatorLampMarker>();
		var lamp = hitMarker ? hitMarker.transform : null;
		if (lamp == null) return false;
		Carry(lamp, cam);
		DorsatorAudio.PlayCue(DorsatorSfxCue.LampPickup, lamp.position, 0.45f, 1f);
		return true;
	}

	/// <summary>Spawns a new lamp straight into the hand, as long as the lamp limit allows it.</summary>
	public bool TrySpawnIntoHand(Camera cam) {
		if (cam == null || carried != null) return false;
		// Destroyed lamps are pruned first so they do not count toward the limit. Example: with a
		// limit of 3 and three live lamps, this flashes the limit hint and returns false.
		lamps.RemoveAll(lamp => lamp == null);
		int lampLimit = LampLimit;
		if (lamps.Count >= lampLimit) {
			DorsatorHints.Flash(GameCopy.Format("DorsatorLamps.limit_lamps_available_move_an_existing_lamp_or_learn_more_lightin", lampLimit), 2.5f);
			return false;
		}
		var lamp = BuildLamp().transform;
		lamps.Add(lamp);
		BeginCarry(lamp, cam, created: true);
		DorsatorAudio.PlayCue(DorsatorSfxCue.LampSpawn, lamp.position, 0.45f, 1f);
		return true;
	}

	void Carry(Transform lamp, Camera cam) {
		BeginCarry(lamp, cam, created: false);
	}

	/// <summary>
	/// The origin pose is recorded before reparenting; attaching with worldPositionStays false and
	/// then setting the local pose holds the lamp to the lower right, in front of the camera.
	/// </summary>
	void BeginCarry(Transform lamp, Camera cam, bool created) {
		carryOriginPosition = lamp.position;
		carryOriginRotation = lamp.rotation;
		carriedWasNew = created;
		carried = lamp;
		// Restore this lamp's dial and colour when picked back up.
		if (!lampColorDials.TryGetValue(lamp, out float dial)) {
			dial = 0f;
			lampColorDials[lamp] = dial;
		}
		var l = lamp.GetComponentInChildren<Light>();
		if (l != null) l.color = DorsatorLampColor.Evaluate(dial);
		lamp.SetParent(cam.transform, false);
		lamp.localPosition = new Vector3(0.38f, -0.28f, 0.85f);
		lamp.localRotation = Quaternion.identity;
		DorsatorHints.Show("lamp", GameCopy.Get(GamepadInput.Active ? "DorsatorLamps.controller_held" : "DorsatorLamps.l_lmb_set_lamp_brightness_color_q_remove"), 9);
	}

	GameObject BuildLamp() {
		var root = new GameObject("NoirLamp");
		root.AddComponent<DorsatorLampMarker>();
		// New lamps start at neutral; LoadLamps overwrites this with the saved dial.
		lampColorDials[root.transform] = 0f;
		var head = GameObject.CreatePrimitive(PrimitiveType.Cylinder);
		head.name = "Head";
		head.GetComponent<Collider>().isTrigger = true; // grabbing the brass, not eating raycasts
		head.transform.SetParent(root.transform, false);
		head.transform.localRotation = Quaternion.Euler(90f, 0f, 0f);
		head.transform.localScale = new Vector3(0.16f, 0.09f, 0.16f);
		// Each lamp gets its own material instance.
		var brass = new Material(Shader.Find("Standard"));
		brass.color = new Color(0.06f, 0.055f, 0.05f);
		brass.SetFloat("_Glossiness", 0.3f); // dark enamelled steel, not a candle
		head.GetComponent<Renderer>().sharedMaterial = brass;

		var beamGo = new GameObject("Beam");
		beamGo.transform.SetParent(root.transform, false);
		var l = beamGo.AddComponent<Light>();
		l.type = LightType.Spot;
		l.color = LampColor;
		l.intensity = 4f;
		l.range = 22f;
		l.spotAngle = 55f;
		l.innerSpotAngle = 28f;
		l.shadows = LightShadows.Soft;
		l.shadowStrength = 0.9f;
		l.renderMode = LightRenderMode.ForcePixel;
		return root;
	}

	/// <summary>
	/// Smoke-test runs write to a separate file, so they do not touch the player's layout.
	/// </summary>
	static string SavePath => Path.Combine(Application.persistentDataPath,
		DorsatorSystems.IsSmokeTest ? "lamps.smoke.json" : "lamps.json");

	bool saveBlockedByNewerVersion;

	/// <summary>
	/// Once loading has failed or met a newer version, every save is refused so the existing file
	/// is kept. A lamp with no Light falls back to intensity 4 and the dial colour.
	/// </summary>
	void SaveLamps() {
		if (saveBlockedByNewerVersion) {
			Debug.LogWarning("lamps.json is protected because this build could not safely load it.");
			return;
		}
		var save = new LampSave();
		foreach (var lamp in lamps) {
			if (lamp == null || lamp == carried) continue;
			var colored = lamp.GetComponentInChildren<Light>();
			float colorDial = lampColorDials.TryGetValue(lamp, out float dial) ? dial : 0f;
			save.lamps.Add(new LampPose {
				pos = lamp.position, rot = lamp.rotation, colorDial = colorDial,
				intensity = colored != null ? colored.intensity : 4f,
				color = colored != null ? colored.color : DorsatorLampColor.Evaluate(colorDial),
			});
		}
		DorsatorSave.WriteAtomic(SavePath, JsonUtility.ToJson(save, true));
	}

	/// <summary>
	/// A missing file simply leaves the room empty. A null lamp list, a newer version or an
	/// exception sets the block flag, and lamps already built before an exception stay in the
	/// scene. Stored colours that are nearly black (largest channel at most 0.001) are replaced by
	/// the dial colour.
	/// </summary>
	void LoadLamps() {
		if (!File.Exists(SavePath)) return;
		try {
			var save = JsonUtility.FromJson<LampSave>(File.ReadAllText(SavePath));
			if (save?.lamps == null) {
				saveBlockedByNewerVersion = true;
				Debug.LogWarning("[DorsatorLamps] lamps.json is unreadable - leaving it untouched.");
				return;
			}
			if (DorsatorSave.IsFromTheFuture(save.version)) {
				saveBlockedByNewerVersion = true;
				Debug.LogWarning("[DorsatorLamps] lamps.json was written by a newer build - leaving it untouched.");
				return;
			}
			saveBlockedByNewerVersion = false;
			foreach (var pose in save.lamps) {
				var lamp = BuildLamp().transform;
				lamp.SetPositionAndRotation(pose.pos, pose.rot);
				lampColorDials[lamp] = Mathf.Clamp(pose.colorDial, -1f, 1f);
				var l = lamp.GetComponentInChildren<Light>();
				if (l != null) {
					l.intensity = pose.intensity;
					l.color = pose.color.maxColorComponent > 0.001f ? pose.color : DorsatorLampColor.Evaluate(lampColorDials[lamp]);
				}
				lamps.Add(lamp);
			}
		} catch (System.Exception e) {
			saveBlockedByNewerVersion = true;
			Debug.LogWarning($"[DorsatorLamps] lamps.json unreadable, leaving it untouched: {e.Message}");
		}
	}
}

/// <summary>
/// Empty tag component; TryGrabAimed recognises a lamp only by finding this on a parent of the hit
/// collider.
/// </summary>
public class DorsatorLampMarker : MonoBehaviour {
}

// ------------------------------------------------------------------------------------------------
// Hand color, isolated from GameObjects and input so its saved dial has fixed expected values.
public static class DorsatorLampColor {
	/// <summary>
	/// Any |dial| up to 0.18 gives pure white, and IsNeutral uses the same band.
	/// </summary>
	public const float NeutralHalfWidth = 0.18f;
	const float Luminance = 88f;
	const float MaxChroma = 52f;

	/// <summary>
	/// The sign of the dial picks the hue side and its size sets the chroma, eased by smoothstep.
	/// Example: dial 0.59 gives edge 0.5, chroma 26 and hue 286.2°; dial -0.59 gives hue 73.8°;
	/// both ends, ±1, meet at hue 0/360 with chroma 52.
	/// </summary>
	public static Color Evaluate(float dial) {
		float clamped = Mathf.Clamp(dial, -1f, 1f);
		float amount = Mathf.Abs(clamped);
		if (amount <= NeutralHalfWidth) return Color.white;

		float edge = Mathf.InverseLerp(NeutralHalfWidth, 1f, amount);
		edge = edge * edge * (3f - 2f * edge);
		float hue = Mathf.Repeat(0.5f + clamped * 0.5f, 1f) * 360f;
		return HclToSrgb(Luminance, MaxChroma * edge, hue);
	}

	/// <summary>
	/// A negative sensitivity counts as zero, and the result is always clamped to [-1, 1].
	/// </summary>
	public static float Step(float dial, float horizontalScroll, float sensitivity) =>
		Mathf.Clamp(dial + horizontalScroll * Mathf.Max(0f, sensitivity), -1f, 1f);

	public static bool IsNeutral(float dial) => Mathf.Abs(Mathf.Clamp(dial, -1f, 1f)) <= NeutralHalfWidth;

	/// <summary>
	/// Tries at most 16 chromas, shrinking each by 12%; the last try is about 15% of the request,
	/// and if even that is out of gamut its channels are clamped.
	/// </summary>
	static Color HclToSrgb(float lightness, float chroma, float hueDegrees) {
		if (chroma <= 0.001f) return Color.white;
		float requestedChroma = chroma;
		var final = Color.white;
		// Gamut mapping that holds hue and lightness while shortening chroma.
		for (int i = 0; i < 16; i++) {
			final = LabToSrgb(lightness, requestedChroma, hueDegrees);
			if (InGamut(final)) return final;
			requestedChroma *= 0.88f;
		}
		return new Color(Mathf.Clamp01(final.r), Mathf.Clamp01(final.g), Mathf.Clamp01(final.b), 1f);
	}

	/// <summary>
	/// Standard CIELAB to sRGB: polar chroma and hue become a and b, the D65 white point gives XYZ,
	/// and the sRGB matrix and gamma encoding follow. Channels may fall outside [0, 1], which
	/// InGamut then catches.
	/// </summary>
	static Color LabToSrgb(float lightness, float chroma, float hueDegrees) {
		float hueRadians = hueDegrees * Mathf.Deg2Rad;
		float a = Mathf.Cos(hueRadians) * chroma;
		float b = Mathf.Sin(hueRadians) * chroma;
		const float delta = 6f / 29f;
		float fy = (lightness + 16f) / 116f;
		float fx = fy + a / 500f;
		float fz = fy - b / 200f;
		const float whiteX = 0.95047f, whiteZ = 1.08883f;
		float x = whiteX * InverseLabCurve(fx);
		float y = InverseLabCurve(fy);
		float z = whiteZ * InverseLabCurve(fz);
		float red = 3.2406f * x - 1.5372f * y - 0.4986f * z;
		float green = -0.9689f * x + 1.8758f * y + 0.0415f * z;
		float blue = 0.0557f * x - 0.2040f * y + 1.0570f * z;
		return new Color(LinearToSrgb(red), LinearToSrgb(green), LinearToSrgb(blue), 1f);

		// Inverse of the Lab curve: a cube above 6/29, and the linear segment below it.
		float InverseLabCurve(float value) =>
			value > delta ? value * value * value : 3f * delta * delta * (value - 4f / 29f);
	}

	static float LinearToSrgb(float value) =>
		value <= 0.0031308f ? 12.92f * value : 1.055f * Mathf.Pow(value, 1f / 2.4f) - 0.055f;

	static bool InGamut(Color color) =>
		color.r >= 0f && color.r <= 1f && color.g >= 0f && color.g <= 1f && color.b >= 0f && color.b <= 1f;
}

/// <summary>Slow breathing for a world light: two interfering sines,
/// 0.6·sin(θ)+0.4·sin(1.73θ+1.3), scale the light's resting intensity by the amplitude.</summary>
[DisallowMultipleComponent]
public class DorsatorWorldLight : MonoBehaviour {
	/// <summary>
	/// The wave stays within [-1, 1], so 0.05 moves intensity by at most ±5% of the base.
	/// </summary>
	public float amplitude = 0.05f;
	public float period = 9f;
	public float phase;

	Light cached;
	float baseIntensity;

	/// <summary>
	/// The base is captured on enable and written back on disable, so a disabled light does not
	/// stay frozen mid-wave.
	/// </summary>
	void OnEnable() {
		cached = GetComponent<Light>();
		if (cached != null) baseIntensity = cached.intensity;
	}

	void OnDisable() {
		if (cached != null) cached.intensity = baseIntensity;
	}

	void Update() {
		if (cached == null) return;
		// The period is floored at 0.1 s; the second sine runs 1.73 times as fast, so the sum does
		// not repeat every period.
		float theta = Time.time * (2f * Mathf.PI) / Mathf.Max(0.1f, period) + phase;
		float wave = 0.6f * Mathf.Sin(theta) + 0.4f * Mathf.Sin(theta * 1.73f + 1.3f);
		cached.intensity = baseIntensity * (1f + amplitude * wave);
	}

	public static DorsatorWorldLight Attach(Light light, float amplitude, float period, float phase) {
		// A null light yields null without adding anything.
		if (light == null) return null;
		var c = light.gameObject.AddComponent<DorsatorWorldLight>();
		c.amplitude = amplitude;
		c.period = period;
		c.phase = phase;
		c.baseIntensity = light.intensity;
		return c;
	}
}
