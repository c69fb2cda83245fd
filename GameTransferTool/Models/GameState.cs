/*
 * States of a game's transfer; Game maps each to an icon.
 */
namespace GameTransferTool.Models;

public enum GameState
{
    None = 0,
    Started = 1,
    Paused = 2,
    Continue = 3,
    Finished = 4,
}
