/*
 * Names tools as single-bit flags, so any set of them combines into one integer by bitwise OR.
 */
using System;

namespace BrineVel.App;

[Flags]
internal enum StartupTool
{
    None = 0,
    ChatGpt = 1,
    Codex = 2,
    Claude = 4,
    Cursor = 8,
    Gemini = 16,
    Trae = 32,
    CodeBuddy = 64,
    Lingma = 128,
    VsCode = 256,
    VisualStudio = 512,
    Idea  = 1024,
    PyCharm = 2048,
    WebStorm = 4096,
    Rider = 8192,
    CLion = 16384,
    GoLand = 32768,
    PhpStorm = 65536,
    RubyMine  = 131072,
    DataGrip = 262144,
    /// <summary>
    /// A further member needs the next unused bit, 1048576.
    /// </summary>
    AndroidStudio = 524288
}
