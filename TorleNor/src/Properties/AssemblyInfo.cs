using System.Runtime.InteropServices;

// StartupChecker names its single-instance mutex after this Guid.
[assembly: Guid("981d6383-ab30-4e5d-8621-185ee8610ccc")]
