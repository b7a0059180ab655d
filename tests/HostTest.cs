using System;
using System.IO;
using System.Linq;
using BaseOutlines.Example;
using UnityEngine;
using Xunit;

// The plug-in keeps static state and patches one method: one test at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace BaseOutlines.Tests
{
    /// <summary>Each test gets the plug-in loaded in a fresh host with its own config folder.</summary>
    public abstract class HostTest : IDisposable
    {
        protected readonly string ConfigDir = Path.Combine(Path.GetTempPath(), "baseoutlines-" + Guid.NewGuid().ToString("N"));
        protected readonly Host Host;

        /// <summary>The world runs one frame first: the minimap starts and the plug-in attaches to it.</summary>
        protected HostTest()
        {
            // The game loads the plug-in once a process: start as a new process would, with no
            // cached filter or rooms.
            WallTracker.ResetFilters();
            BaseGeometry.Invalidate();
            Host = new Host(ConfigDir);
            Host.Frame();
        }

        internal static WallTracker Tracker => WallTracker.Instance;

        protected string DataFile(string kind, long world = 1) => Path.Combine(ConfigDir, "BaseOutlines", $"{kind}_{world}.txt");

        /// <summary>The closed 8 m house of wall pieces with a door, its room centred on the origin.</summary>
        protected void PlaceHouse(float x0 = -4f, float z0 = -4f) => Host.PlaceSquare(Host.Wall, x0, z0, 4, first: Host.Door);

        protected bool Drawn(Color color, bool large = true)
        {
            Color32 c = color;
            return Host.Shapes(large).Any(s => s.Color.Equals(c));
        }

        /// <summary>A wall segment's ends, to the millimetre.</summary>
        internal static (float, float, float, float) Ends(WallSeg s) => (R(s.A.x), R(s.A.y), R(s.B.x), R(s.B.y));

        private static float R(float v) => (float)Math.Round(v, 3);

        /// <summary>Runs the frames up to and including the tracker's next scan (every 2 s).</summary>
        protected void NextScan() => Host.Run(2f);

        public void Dispose()
        {
            Host.Dispose();
            if (Directory.Exists(ConfigDir))
            {
                Directory.Delete(ConfigDir, true);
            }
        }
    }
}
