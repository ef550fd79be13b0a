/*
 * Split direction for a pane, where None means no split.
 */
using ZalveBex.Core.Interfaces;
using ZalveBex.Core.Models;

namespace ZalveBex.App.ViewModels;

public enum SplitOrientation
{
    None,
    Horizontal,
    Vertical
}
