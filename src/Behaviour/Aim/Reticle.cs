using JetBrains.Annotations;
using UnityEngine;

namespace BetterRiding.Behaviour.Aim;

/// <summary>
/// VFX-based reticle renderer that displays creature crosshair effects using Valheim assets.
/// </summary>
[PublicAPI]
public static class Reticle
{
	[CanBeNull] private static GameObject _crosshairVFX;
	[CanBeNull] private static string _lastCrosshairVFXName;
	
	// Track VFX playback timing
	private static float _crosshairVFXLastPlayTime;
	private static float _crosshairVFXDuration;
	private static bool _crosshairVFXIsLooping;

	/// <summary>
	/// Renders the crosshair VFX at the aim point.
	/// </summary>
	public static void Render(Mode mode, Vector3 point, [CanBeNull] Character target)
	{
		// Runs every frame, so a change of creature swaps the effect prefab.
		EnsureVFX();
		
		if (_crosshairVFX == null || Camera.main == null)
		{
			HideCrosshair();
			return;
		}

		// Enable and position the crosshair VFX
		if (!_crosshairVFX.activeSelf)
		{
			_crosshairVFX.SetActive(true);
			// A zero play time makes a one-shot effect fire at once after activation.
			_crosshairVFXLastPlayTime = 0f; // Reset on activation
		}
		_crosshairVFX.transform.position = point;
		// Face along the camera direction, kept upright
		_crosshairVFX.transform.rotation = Quaternion.LookRotation(Camera.main.transform.forward, Vector3.up);
		
		// Scale based on distance to keep it looking consistent
		float dist = Vector3.Distance(Camera.main.transform.position, point);
		// Scale is distance × 0.025, clamped to 0.5–4. At 40 units it is 1. It bottoms out at 20
		// units and tops out at 160.
		_crosshairVFX.transform.localScale = Vector3.one * Mathf.Clamp(dist * 0.025f, 0.5f, 4f);
		
		// Play one-shot VFX if needed
		if (!_crosshairVFXIsLooping && Time.time - _crosshairVFXLastPlayTime >= _crosshairVFXDuration)
		{
			PlayVFXOnce(_crosshairVFX);
			_crosshairVFXLastPlayTime = Time.time;
		}
	}

	public static void Hide()
	{
		HideCrosshair();
	}

	private static void HideCrosshair()
	{
		if (_crosshairVFX != null && _crosshairVFX.activeSelf)
		{
			_crosshairVFX.SetActive(false);
		}
		_crosshairVFXLastPlayTime = 0f;
	}

	/// <summary>
	/// Plays a VFX particle system once from the beginning.
	/// </summary>
	private static void PlayVFXOnce(GameObject vfx)
	{
		if (vfx == null) return;
		
		foreach (var particleSystem in vfx.GetComponentsInChildren<ParticleSystem>(true))
		{
			if (particleSystem == null) continue;
			particleSystem.Stop(true, ParticleSystemStopBehavior.StopEmittingAndClear);
			particleSystem.Play(true);
		}
	}

	/// <summary>
	/// Determines the playback duration of a VFX based on its particle systems
	/// (longest single-shot implied by duration + start lifetime).
	/// </summary>
	private static float GetVFXDuration(GameObject vfx)
	{
		float maxDuration = 1f;
		foreach (var particleSystem in vfx.GetComponentsInChildren<ParticleSystem>(true))
		{
			if (particleSystem == null) continue;
			var main = particleSystem.main;
			// For example, a duration of 1 plus a max lifetime of 0.5 gives 1.5 seconds. The
			// result is never below 1.
			float estimatedDuration = main.duration + main.startLifetime.constantMax;
			if (estimatedDuration > maxDuration)
			{
				maxDuration = estimatedDuration;
			}
		}
		return maxDuration;
	}

	/// <summary>
	/// True when the VFX has no particle systems or any of them loops.
	/// Callers use this to skip replaying looping VFX.
	/// </summary>
	private static bool IsVFXLooping(GameObject vfx)
	{
		var particleSystems = vfx.GetComponentsInChildren<ParticleSystem>(true);
		foreach (var particleSystem in particleSystems)
		{
			if (particleSystem != null && particleSystem.main.loop)
			{
				return true;
			}
		}
		// An effect with no particle systems counts as looping, so it is never replayed.
		return particleSystems.Length == 0;
	}

	private static void EnsureVFX()
	{
		// Get VFX for current creature prefab
		string currentCreature = AimSystem.GetCurrentCreaturePrefabName();
		string? desiredVFX = AimSettings.GetCrosshairVFX(currentCreature);
		
		// If VFX changed, destroy old and reset
		if (desiredVFX != _lastCrosshairVFXName)
		{
			if (_crosshairVFX != null)
			{
				Object.Destroy(_crosshairVFX);
			}
			_crosshairVFX = null;
			_lastCrosshairVFXName = desiredVFX;
		}
		
		// Create new VFX if needed
		if (_crosshairVFX == null && !string.IsNullOrEmpty(desiredVFX))
		{
			var prefab = ZNetScene.instance?.GetPrefab(desiredVFX);
			if (prefab != null)
			{
				// Instantiate without parent so its rotation stays independent
				_crosshairVFX = Object.Instantiate(prefab);
				// The instance survives scene loads. It is destroyed only when the wanted effect
				// name changes.
				Object.DontDestroyOnLoad(_crosshairVFX);
				// It stays inactive until Render positions and shows it.
				_crosshairVFX.SetActive(false);
				// Sorting order 1000 draws it over transparent renderers with a lower order in the
				// same layer.
				SetVFXSortingOrder(_crosshairVFX, 1000);
				
				// Cache VFX duration and loop status
				_crosshairVFXDuration = GetVFXDuration(_crosshairVFX);
				_crosshairVFXIsLooping = IsVFXLooping(_crosshairVFX);
			}
		}
	}

	private static void SetVFXSortingOrder(GameObject vfx, int order)
	{
		foreach (var particleSystemRenderer in vfx.GetComponentsInChildren<ParticleSystemRenderer>(true))
		{
			if (particleSystemRenderer == null) continue;
			particleSystemRenderer.sortingOrder = order;
		}
	}
}
