// Stand-in for the game's engine: the physics simulator holds the arena's boxes, tests rays
// against them and stops moves into them.
using System;
using System.Collections.Generic;

using Engine.Processes;

namespace Engine.Physics
{
    public interface IBody
    {
    }

    public interface ICollisionDetector
    {
        bool RayIntersectsAnything(TVector3 start, TVector3 direction, float length);
    }

    /// <summary>
    /// An axis-aligned box of the scenery, in a collision group.
    /// </summary>
    internal sealed class CBox : IBody
    {
        public string Name;
        public int Group;
        public TVector3 Min;
        public TVector3 Max;

        /// <summary>
        /// Whether a capsule standing at position overlaps the box.
        /// </summary>
        public bool Overlaps(TVector3 position, float height, float radius)
        {
            return position.X > Min.X - radius && position.X < Max.X + radius &&
                position.Z > Min.Z - radius && position.Z < Max.Z + radius &&
                position.Y + height > Min.Y && position.Y < Max.Y;
        }

        /// <summary>
        /// Slab test of the segment from start along a unit direction.
        /// </summary>
        public bool Intersects(TVector3 start, TVector3 direction, float length)
        {
            float near = 0f;
            float far = length;
            float[] s = { start.X, start.Y, start.Z };
            float[] d = { direction.X, direction.Y, direction.Z };
            float[] min = { Min.X, Min.Y, Min.Z };
            float[] max = { Max.X, Max.Y, Max.Z };
            for (int i = 0; i < 3; i++)
            {
                if (Math.Abs(d[i]) < 1e-6f)
                {
                    if (s[i] < min[i] || s[i] > max[i])
                    {
                        return false;
                    }
                    continue;
                }
                float t1 = (min[i] - s[i]) / d[i];
                float t2 = (max[i] - s[i]) / d[i];
                near = Math.Max(near, Math.Min(t1, t2));
                far = Math.Min(far, Math.Max(t1, t2));
                if (near > far)
                {
                    return false;
                }
            }
            return true;
        }
    }

    internal sealed class CSimulator : ICollisionDetector
    {
        /// <summary>
        /// The collision group of every character's capsule.
        /// </summary>
        public const int CharacterGroup = 0;

        public readonly List<CBox> Bodies = new List<CBox>();
        public readonly HashSet<long> DisabledPairs = new HashSet<long>();
        public bool RendererEnabled;

        public static long Pair(int a, int b)
        {
            return ((long)Math.Min(a, b) << 32) | (uint)Math.Max(a, b);
        }

        public bool RayIntersectsAnything(TVector3 start, TVector3 direction, float length)
        {
            return Bodies.Exists(box => box.Intersects(start, direction, length));
        }

        /// <summary>
        /// Whether a character's capsule at position would stand inside a box that it collides with.
        /// </summary>
        public bool Blocks(TVector3 position, float height, float radius)
        {
            return Bodies.Exists(box => !DisabledPairs.Contains(Pair(box.Group, CharacterGroup)) && box.Overlaps(position, height, radius));
        }
    }
}

namespace Engine.Physics.API
{
    public static class Simulator
    {
        internal static CSimulator State
        {
            get { return CGameContext.Current.Get<CSimulator>(); }
        }

        public static ICollisionDetector CollisionDetector { get { return State; } }

        public static bool RigidBodyRendererEnabled
        {
            get { return State.RendererEnabled; }
            set { State.RendererEnabled = value; }
        }

        public static void EnableCollisions(int group1, int group2, bool enable)
        {
            if (enable)
            {
                State.DisabledPairs.Remove(CSimulator.Pair(group1, group2));
            }
            else
            {
                State.DisabledPairs.Add(CSimulator.Pair(group1, group2));
            }
        }

        public static void RemoveBody(IBody body)
        {
            State.Bodies.Remove(body as CBox);
        }

        /// <summary>
        /// Removes every body and turns every collision pair back on.
        /// </summary>
        public static void Reset()
        {
            State.Bodies.Clear();
            State.DisabledPairs.Clear();
        }
    }
}
