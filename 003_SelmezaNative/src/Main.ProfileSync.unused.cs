// Left out of the build (see README.md, "Files left out of the build"): parts of Main.ProfileSync.cs that
// nothing calls and that belong to another version; kept here as they were.
using Selmeza.Contracts;
using Selmeza.Core;
using Godot;
using System;
using System.IO;
using System.Text.Json.Nodes;
using System.Threading.Tasks;

namespace Selmeza.Native;

public partial class Main : Node2D
{
    internal enum SecretKind { Email, Secret }
}
