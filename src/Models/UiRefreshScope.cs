/*
 * Bit flags naming UI areas to refresh. Each base member is a distinct power of two from 1 to 256,
 * and Workspace = 1|2|256 = 259. All excludes Theme and Language, so those two bits stay clear in
 * it.
 */
using System;

namespace PhotoAny.Models;

[Flags]
public enum UiRefreshScope
{
    None = 0,
    WorkspacePage = 1 << 0,
    WorkspaceList = 1 << 1,
    Settings = 1 << 2,
    Access = 1 << 3,
    Navigation = 1 << 4,
    Tray = 1 << 5,
    Theme = 1 << 6,
    Language = 1 << 7,
    Onboarding = 1 << 8,
    Workspace = WorkspacePage | WorkspaceList | Onboarding,
    Chrome = Navigation | Tray,
    All = WorkspacePage | WorkspaceList | Settings | Access | Navigation |
          Tray | Onboarding
}
