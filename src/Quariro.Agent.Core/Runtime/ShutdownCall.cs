/*
 * Holds a program file and its argument list as one immutable value.
 */
using System.Collections.Generic;

namespace Quariro.Agent.Core.Runtime;

public sealed record ShutdownCall(string File, IReadOnlyList<string> Arguments);
