namespace BetterRiding.Behaviour.Aim;

/// <summary>
/// The aim modes. Auto-targeting is disabled, so free aim along the camera forward is the only one.
/// </summary>
public enum Mode
{
	FreeAim
}
