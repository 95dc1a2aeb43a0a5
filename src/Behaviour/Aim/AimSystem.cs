using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using JetBrains.Annotations;
using UnityEngine;

namespace BetterRiding.Behaviour.Aim;

/// <summary>
/// Aim session for the player while they're mounted via Sadle.
/// Pressing the aim hotkey enters/exits; while active, the mount's head bone
/// gives the aim origin and the camera forward gives the aim direction.
/// </summary>
[PublicAPI]
public static class AimSystem
{
	public static bool Active { get; private set; }
	public static Mode Mode { get; private set; } = Mode.FreeAim;

	/// <summary>Current world-space aim point. Auto-targeting is disabled; this is camera-forward based.</summary>
	public static Vector3 AimPoint { get; private set; }
	public static Character? LockedTarget { get; private set; } // Always null; auto-targeting is disabled
	public static Transform? OriginBone { get; private set; }
	public static Character? Mount { get; private set; }

	public static bool FirstPersonAimActive { get; private set; } = true;

	// Target queries for renderers; always empty
	public static Character? GetEffectiveTarget() => null;
	public static bool IsTargetLock => false; // Auto-targeting is disabled
	[CanBeNull] private static Sadle _sadle;
	
	// Track colliders that belong to the mount to exclude from raycast
	private static readonly HashSet<Collider> _mountColliders = new();
	
	// Cache current creature prefab name for VFX selection
	private static string _currentCreaturePrefabName = "";
	
	// Track last toggle time to prevent accidental double-toggles when holding keys
	private static float _lastToggleTime;
	private static float _lastModeToggleTime;

	/// <summary>
	/// Direction from the aim origin to the current aim point. Returns false when no aim session is active.
	/// </summary>
	public static bool TryGetAimDirection(out Vector3 dir)
	{
		if (!Active || OriginBone == null)
		{
			dir = Vector3.forward;
			return false;
		}
		// The origin is the mount's bone, not the camera, so this direction can differ from camera
		// forward, most of all for close aim points.
		dir = (AimPoint - GetOriginPoint()).normalized;
		return true;
	}

	/// <summary>
	/// World-space position of the aim origin (head/jaw bone + configured local offset).
	/// </summary>
	public static Vector3 GetOriginPoint()
	{
		if (OriginBone == null) return Vector3.zero;
		var localOffset = new Vector3(
			BetterRidingPlugin.AimOriginOffsetX?.Value ?? 0f,
			BetterRidingPlugin.AimOriginOffsetY?.Value ?? 0f,
			BetterRidingPlugin.AimOriginOffsetZ?.Value ?? 0f);
		// TransformVector applies the bone's rotation and scale, so the offset is in bone-local
		// axes. A Z of 1 moves the origin along the bone's own forward.
		return OriginBone.position + OriginBone.TransformVector(localOffset);
	}

	/// <summary>
	/// Gets the camera direction for crosshair rendering.
	/// In Valheim, the crosshair follows the active camera (usually GameCamera.instance).
	/// </summary>
	private static Camera? GetRenderCamera()
	{
		// Valheim renders from the main camera
		if (Camera.main != null) return Camera.main;
		// Fallback: try GameCamera component
		return GameCamera.instance != null ? GameCamera.instance.GetComponent<Camera>() : null;
	}

	/// <summary>
	/// Gets the camera rotation for crosshair orientation.
	/// </summary>
	public static Quaternion GetAimRotation()
	{
		Camera? cam = GetRenderCamera();
		return cam != null ? cam.transform.rotation : Quaternion.identity;
	}

   /// <summary>
   /// Gets the camera forward direction for crosshair or projectile.
   /// </summary>
   public static Vector3 GetAimForward()
   {
		Camera? cam = GetRenderCamera();
		return cam != null ? cam.transform.forward : Vector3.forward;
   }

	/// <summary>
	/// Runs once per frame. Every early exit ends an active session, so the renderers come back
	/// when the player is gone or dismounts.
	/// </summary>
	public static void Tick()
	{
		Player? player = Player.m_localPlayer;
		if (player == null)
		{
			if (Active) Stop();
			return;
		}

		if (Active && Mount != null)
		{
			// A dead, despawned or deactivated mount ends the session before the saddle is read
			// again.
			if (Mount.IsDead() || Mount.m_nview == null || !Mount.m_nview.IsValid() || !Mount.gameObject.activeInHierarchy)
			{
				Stop();
				return;
			}
		}

		Sadle? saddle = player.m_doodadController as Sadle;
		if (saddle == null || !player.IsAttached())
		{
			if (Active) Stop();
			return;
		}

		// Hotkey toggles aim on/off; a 0.25s cooldown prevents double toggles.
		if (BetterRidingPlugin.AimKey != null &&
		    Input.GetKeyDown(BetterRidingPlugin.AimKey.Value.MainKey) &&
		    Time.unscaledTime - _lastToggleTime > 0.25f)
		{
			_lastToggleTime = Time.unscaledTime;
			if (Active)
			{
				Stop();
				ShowMessageSafe(MessageHud.MessageType.Center, "Dragon Aim: Deactivated");
			}
			else
			{
				Start(saddle);
				// Start can abort through Stop, so the messages show only if it really went
				// active.
				if (Active)
				{
					ShowMessageSafe(MessageHud.MessageType.Center, "Dragon Aim: Activated");
					ShowMessageSafe(MessageHud.MessageType.TopLeft, ModeLabel(Mode));
				}
			}
		}
		// The view hotkey is read only while a session runs.
		if (!Active) return;

		if (BetterRidingPlugin.AimModeKey != null && Input.GetKeyDown(BetterRidingPlugin.AimModeKey.Value.MainKey) &&
		    Time.unscaledTime - _lastModeToggleTime > 0.25f)
		{
			_lastModeToggleTime = Time.unscaledTime;
			FirstPersonAimActive = !FirstPersonAimActive;
			if (Mount != null)
			{
				HideMount(Mount, FirstPersonAimActive);
			}
			ShowMessageSafe(MessageHud.MessageType.Center, FirstPersonAimActive ? "Aim View: First Person" : "Aim View: Third Person");
		}
		UpdateAim();
		// Applied every frame, so renderers that appear after Start also get the current
		// visibility.
		if (Mount != null)
		{
			HideMount(Mount, FirstPersonAimActive);
		}
		// The renderer always gets FreeAim and no target.
		Reticle.Render(Mode.FreeAim, AimPoint, null);
	}

	private static string ModeLabel(Mode mode)
	{
		return FirstPersonAimActive
			? "Dragon Aim - First Person"
			: "Dragon Aim - Third Person";
	}
	
	/// <summary>
	/// Gets the current creature prefab name for VFX lookup.
	/// </summary>
	public static string GetCurrentCreaturePrefabName()
	{
		return _currentCreaturePrefabName;
	}

	private static void Start(Sadle sadle)
	{
		// Each rejection below goes through Stop, which clears the Mount assigned just above.
		if (sadle == null) return;
		_sadle = sadle;
		Mount = sadle.m_character;
		if (Mount == null)
		{
			Stop();
			return;
		}
		if (Mount.IsDead())
		{
			Stop();
			return;
		}
		if (Mount.m_nview == null || !Mount.m_nview.IsValid())
		{
			Stop();
			return;
		}
		// Cache prefab name for VFX selection (removes "(Clone)" suffix)
		_currentCreaturePrefabName = Mount.gameObject.name.Replace("(Clone)", "").Trim();
		
		// Collect all mount colliders upfront (mount and all children + saddle components)
		_mountColliders.Clear();
		foreach (var col in Mount.GetComponentsInChildren<Collider>(true))
		{
			if (col != null)
			{
				_mountColliders.Add(col);
			}
		}
		// Also add saddle's colliders
		foreach (var col in sadle.GetComponentsInChildren<Collider>(true))
		{
			if (col != null)
			{
				_mountColliders.Add(col);
			}
		}
		
		OriginBone = ResolveBone(Mount);
		Mode = Mode.FreeAim;
		LockedTarget = null;
		// Each new session starts in the configured view, not the last toggled one.
		FirstPersonAimActive = BetterRidingPlugin.AimFirstPerson?.Value ?? true;
		Active = true;
		HideMount(Mount, FirstPersonAimActive);
	}

	public static void Stop()
	{
		// Renderers are restored before the references are dropped. Otherwise a mount hidden in
		// first person would stay invisible.
		Active = false;
		if (Mount != null)
		{
			// The mount may already be destroyed. A failure here must not skip the reset below.
			try
			{
				if (Mount.gameObject != null)
				{
					HideMount(Mount, false);
				}
			}
			catch
			{
			}
		}
		_sadle = null;
		Mount = null;
		OriginBone = null;
		LockedTarget = null;
		FirstPersonAimActive = BetterRidingPlugin.AimFirstPerson?.Value ?? true;
		_mountColliders.Clear();
		_currentCreaturePrefabName = "";
		Reticle.Hide();
	}

	/// <summary>
	/// Physics.RaycastAll + manual filtering to skip mount colliders explicitly.
	/// Manual skip is more reliable than relying on layers-based filtering.
	/// </summary>
	private static bool RaycastSkipMount(Vector3 origin, Vector3 dir, float maxDist, int mask, out RaycastHit best)
	{
		best = default;
		// Trigger colliders are ignored. RaycastAll returns hits in no set order, so they are
		// sorted below.
		var hits = Physics.RaycastAll(origin, dir, maxDist, mask, QueryTriggerInteraction.Ignore);
		if (hits.Length == 0) return false;
		
		// Sort by distance so we find the closest non-mount, non-self hit
		System.Array.Sort(hits, (a, b) => a.distance.CompareTo(b.distance));
		
		foreach (var h in hits)
		{
			if (h.collider == null) continue;
			
			// Skip if collider is in our pre-cached mount colliders set
			if (_mountColliders.Contains(h.collider)) continue;
			
			// Skip player (fallback: check if child of player)
			var player = Player.m_localPlayer;
			// The rider is skipped through the hierarchy, because the player's colliders are not
			// in the mount set.
			if (player != null && h.collider.transform.IsChildOf(player.transform))
				continue;
			
			// First valid hit wins
			best = h;
			return true;
		}
		return false;
	}

   private static void UpdateAim()
   {
		Camera? cam = GetRenderCamera();
		if (cam == null) return;
		Vector3 eye = cam.transform.position;
		Vector3 dir = cam.transform.forward;
		// Default aim point: near point along camera forward (if nothing hit)
		Vector3 defaultPoint = eye + dir * 60f;
		int mask = LayerMask.GetMask("terrain", "Default", "static_solid", "Default_small", "piece", "piece_nonsolid", "character", "character_net", "character_noenv", "character_trigger");
		// The ray starts at the camera, so the crosshair lands on what the player sees, not on
		// what the head bone sees.
		if (RaycastSkipMount(eye, dir, 500f, mask, out var visibleHit))
		{
			defaultPoint = visibleHit.point;
		}
		AimPoint = defaultPoint;
		Mode = Mode.FreeAim;
		LockedTarget = null;
   }

	private static Transform ResolveBone(Character mount)
	{
		// Resolution order: the configured bone name, then "Head", then "Jaw", then a bounds-top
		// anchor. The result is never null.
		string desired = BetterRidingPlugin.AimOriginBone?.Value ?? "";
		if (!string.IsNullOrEmpty(desired))
		{
			Transform? named = FindBoneByName(mount.transform, desired);
			if (named != null) return named;
		}
		Transform? head = FindBoneFuzzy(mount.transform, "Head");
		if (head != null) return head;
		Transform? jaw = FindBoneFuzzy(mount.transform, "Jaw");
		if (jaw != null) return jaw;
		return BuildColliderTopAnchor(mount);
	}

	/// <summary>
	/// Depth-first and case-sensitive. The first exact match in pre-order wins.
	/// </summary>
	private static Transform? FindBoneByName(Transform root, string name)
	{
		if (root.name == name) return root;
		for (int i = 0; i < root.childCount; i++)
		{
			Transform? hit = FindBoneByName(root.GetChild(i), name);
			if (hit != null) return hit;
		}
		return null;
	}

	/// <summary>
	/// Fuzzy bone search. Targets: "Head" for head bone, "Jaw" for jaw bone.
	/// Priority: exact match > segment-suffix match > substring match.
	/// </summary>
	private static Transform? FindBoneFuzzy(Transform root, string target)
	{
		Transform? exact = null, suffix = null, contains = null;
		SearchBone(root, target, ref exact, ref suffix, ref contains);
		// An exact match beats a segment-suffix match, which beats a substring match. Matching is
		// case-insensitive.
		return exact ?? suffix ?? contains;
	}

	private static void SearchBone(
		[NotNull] Transform node,
		[NotNull] string target,
		ref Transform? exact,
		ref Transform? suffix,
		ref Transform? contains)
	{
		string name = node.name;
		
		// Exact match
		if (exact == null && string.Equals(name, target, System.StringComparison.OrdinalIgnoreCase))
		{
			exact = node;
		}
		// Suffix match (after last ':' separator)
		else if (suffix == null)
		{
			int colonIdx = name.LastIndexOf(':');
			// For example, "rig:Head" is compared as "Head". A name ending in ':' is compared
			// whole.
			string trimmedName = (colonIdx >= 0 && colonIdx < name.Length - 1) ? name.Substring(colonIdx + 1) : name;
			if (string.Equals(trimmedName, target, System.StringComparison.OrdinalIgnoreCase))
			{
				suffix = node;
			}
		}
		// Substring match
		if (contains == null && name.IndexOf(target, System.StringComparison.OrdinalIgnoreCase) >= 0)
		{
			contains = node;
		}

		// Continue searching children unless exact match found
		for (int i = 0; i < node.childCount; i++)
		{
			// Suffix and substring matches keep the first node found, so the search stops only on
			// an exact match.
			if (exact != null) return;
			SearchBone(node.GetChild(i), target, ref exact, ref suffix, ref contains);
		}
	}

	/// <summary>
	/// Origin fallback when no bone resolves: an anchor placed at the top of the
	/// mount's collider bounds, reused if it already exists.
	/// </summary>
	private static Transform BuildColliderTopAnchor(Character mount)
	{
		// Find checks direct children only. The anchor is parented there, so later sessions on the
		// same mount reuse it.
		Transform existing = mount.transform.Find("BR_AimAnchor");
		if (existing != null) return existing;
		// Fallback: find top of mount's colliders (head level)
		Bounds bounds = new(mount.transform.position, Vector3.zero);
		bool hasAny = false;
		foreach (Collider col in mount.GetComponentsInChildren<Collider>(true))
		{
			if (col == null || col.isTrigger) continue;
			if (!hasAny)
			{
				bounds = col.bounds;
				hasAny = true;
			}
			else
			{
				bounds.Encapsulate(col.bounds);
			}
		}
		GameObject anchor = new("BR_AimAnchor");
		Transform anchorTransform = anchor.transform;
		anchorTransform.SetParent(mount.transform, false);
		// Use top of creature bounds (head) as anchor
		if (hasAny)
		{
			Vector3 headPos = new(bounds.center.x, bounds.max.y, bounds.center.z);
			// Set once in world space. After that the anchor moves with the mount at this fixed
			// local offset.
			anchorTransform.position = headPos;
		}
		else
		{
			// With no solid colliders, the anchor sits 2 units above the mount's pivot.
			anchorTransform.localPosition = new Vector3(0f, 2f, 0f);
		}
		return anchorTransform;
	}

	private static void ShowMessageSafe(MessageHud.MessageType messageType, string message)
	{
		if (string.IsNullOrEmpty(message)) return;
		try
		{
			var hud = MessageHud.instance;
			if (hud == null) return;
			// Takes the first ShowMessage whose first two parameters are (MessageType, string),
			// whatever follows them. The lookup runs on every call.
			MethodInfo? shower = typeof(MessageHud)
				.GetMethods(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic)
				.FirstOrDefault(m =>
				{
					if (m.Name != "ShowMessage") return false;
					ParameterInfo[] p = m.GetParameters();
					if (p.Length < 2) return false;
					return p[0].ParameterType == typeof(MessageHud.MessageType)
						&& p[1].ParameterType == typeof(string);
				});
			if (shower == null)
			{
				BetterRidingPlugin.BetterRidingLogger.LogWarning("[BetterRiding] Could not find current MessageHud.ShowMessage method.");
				return;
			}
			ParameterInfo[] parameters = shower.GetParameters();
			object?[] args = new object?[parameters.Length];
			args[0] = messageType;
			args[1] = message;
			// Any extra parameters get their declared default, else a zero value, else null.
			for (int i = 2; i < parameters.Length; i++)
			{
				ParameterInfo info = parameters[i];
				if (info.HasDefaultValue)
				{
					args[i] = info.DefaultValue;
				}
				else if (info.ParameterType.IsValueType)
				{
					args[i] = System.Activator.CreateInstance(info.ParameterType);
				}
				else
				{
					args[i] = null;
				}
			}
			shower.Invoke(hud, args);
		}
		catch (System.Exception e)
		{
			BetterRidingPlugin.BetterRidingLogger.LogWarning("[BetterRiding] Failed showing HUD message: " + e.Message);
		}
	}
	
	/// <summary>
	/// Hides or shows the mount's model in first-person aim.
	/// </summary>
	private static void HideMount(Character mount, bool hide)
	{
		if (mount == null) return;
		foreach (var renderer in mount.GetComponentsInChildren<Renderer>(true))
		{
			if (renderer == null) continue;
			// forceRenderingOff hides the mesh but leaves the renderer's enabled state and its
			// components untouched.
			renderer.forceRenderingOff = hide;
		}
	}
}
