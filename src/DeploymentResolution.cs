/*
 * Declares three possible resolutions: Cancel, UseGameFiles, or UseManagerList.
 */
namespace Renrozo.ModManager.Desktop;

public enum DeploymentResolution { Cancel, UseGameFiles, UseManagerList }
