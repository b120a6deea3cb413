/*
 * Names the launcher's stages, from start through patching and game launch to closing.
 */
namespace Chaos.GameLauncher
{
    public enum ProgramExecStage
    {
        Start,
        FetchPatchList,
        InitXunleiSDK,
        SkipInitXunleiSDK,
        StartUpdate,
        StartUpdateHotPatch,
        UpdateFinished,
        StartButtonClicked,
        StartGame,
        AutoClose,
        Close,
    }
}
