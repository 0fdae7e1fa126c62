// Stand-in for the game's engine: the core value types, helpers and platform services.
using System;
using System.Collections.Generic;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Text.Json;
using Microsoft.Xna.Framework;

using Engine.Processes;
using Engine.Reflection;

[assembly: InternalsVisibleTo("AvatarHorror.Tests")]

namespace Engine
{
    //---- Time ---

    public struct TTime
    {
        private double mSeconds;

        private TTime(double seconds)
        {
            mSeconds = seconds;
        }

        public static TTime FromSeconds(float seconds) { return new TTime(seconds); }
        public static TTime FromMilliseconds(int milliseconds) { return new TTime(milliseconds / 1000.0); }

        public float FloatSeconds { get { return (float)mSeconds; } }
        public int IntSeconds { get { return (int)mSeconds; } }
        public int Milliseconds { get { return (int)(mSeconds * 1000.0); } }
        public bool IsPositive { get { return mSeconds > 0.0; } }

        public void Clear()
        {
            mSeconds = 0.0;
        }

        public void GetAsStopWatch(out int minutes, out int seconds, out int milliseconds)
        {
            int total = (int)(Math.Max(mSeconds, 0.0) * 1000.0);
            minutes = total / 60000;
            seconds = total / 1000 % 60;
            milliseconds = total % 1000;
        }

        public static TTime operator +(TTime a, TTime b) { return new TTime(a.mSeconds + b.mSeconds); }
        public static TTime operator -(TTime a, TTime b) { return new TTime(a.mSeconds - b.mSeconds); }
        public static bool operator >=(TTime a, TTime b) { return a.mSeconds >= b.mSeconds; }
        public static bool operator <=(TTime a, TTime b) { return a.mSeconds <= b.mSeconds; }
        public static bool operator >(TTime a, TTime b) { return a.mSeconds > b.mSeconds; }
        public static bool operator <(TTime a, TTime b) { return a.mSeconds < b.mSeconds; }

        public override string ToString() { return mSeconds.ToString("0.0") + " s"; }
    }

    //---- Vectors ---

    public struct TVector2
    {
        public float X;
        public float Y;

        public TVector2(float x, float y)
        {
            X = x;
            Y = y;
        }
    }

    public struct TVector3
    {
        public float X;
        public float Y;
        public float Z;

        public TVector3(float x, float y, float z)
        {
            X = x;
            Y = y;
            Z = z;
        }

        public float LengthSq { get { return X * X + Y * Y + Z * Z; } }
        public float Length { get { return (float)Math.Sqrt(LengthSq); } }

        /// <summary>
        /// Yaw of the vector in the XZ plane: 0 along +Z, growing toward +X.
        /// </summary>
        public TAngle AngleXZ { get { return new TAngle((float)Math.Atan2(X, Z)); } }

        public TVector3 GetNormalized()
        {
            float length = Length;
            return length > 0f ? this * (1f / length) : new TVector3();
        }

        public void Normalize()
        {
            this = GetNormalized();
        }

        public TVector3 Lerp(TVector3 to, float factor)
        {
            return this + (to - this) * factor;
        }

        public static TVector3 operator +(TVector3 a, TVector3 b) { return new TVector3(a.X + b.X, a.Y + b.Y, a.Z + b.Z); }
        public static TVector3 operator -(TVector3 a, TVector3 b) { return new TVector3(a.X - b.X, a.Y - b.Y, a.Z - b.Z); }
        public static TVector3 operator -(TVector3 a) { return new TVector3(-a.X, -a.Y, -a.Z); }
        public static TVector3 operator *(TVector3 a, float f) { return new TVector3(a.X * f, a.Y * f, a.Z * f); }
        public static TVector3 operator *(float f, TVector3 a) { return a * f; }

        public static implicit operator Vector3(TVector3 v) { return new Vector3(v.X, v.Y, v.Z); }
        public static implicit operator TVector3(Vector3 v) { return new TVector3(v.X, v.Y, v.Z); }

        public override string ToString() { return string.Format("({0:0.0}, {1:0.0}, {2:0.0})", X, Y, Z); }
    }

    public struct TMatrix
    {
        private Matrix mMatrix;

        internal TMatrix(Matrix matrix)
        {
            mMatrix = matrix;
        }

        public static TMatrix Identity { get { return new TMatrix(Matrix.Identity); } }

        public static TMatrix CreateWorld(TVector3 position, TVector3 forward)
        {
            return new TMatrix(Matrix.CreateWorld(position, forward, Vector3.Up));
        }

        public TVector3 Translation { get { return mMatrix.Translation; } }
        public TVector3 Forward { get { return mMatrix.Forward; } }
        public Matrix XnaMatrix { get { return mMatrix; } }
    }

    //---- Angles and colours ---

    public struct TAngle
    {
        public enum EUnits
        {
            Radians,
            Degrees,
        }

        private float mRadians;

        public TAngle(float radians)
        {
            mRadians = radians;
        }

        public TAngle(float value, EUnits units)
        {
            mRadians = units == EUnits.Degrees ? MathHelper.ToRadians(value) : value;
        }

        public float Radians { get { return mRadians; } }
        public float Degrees { get { return MathHelper.ToDegrees(mRadians); } }

        public TVector3 GetDirectionXZ()
        {
            return new TVector3((float)Math.Sin(mRadians), 0f, (float)Math.Cos(mRadians));
        }
    }

    public struct TAngle3
    {
        public TAngle X;
        public TAngle Y;
        public TAngle Z;

        public TAngle3(float x, float y, float z, TAngle.EUnits units)
        {
            X = new TAngle(x, units);
            Y = new TAngle(y, units);
            Z = new TAngle(z, units);
        }
    }

    public struct TColor
    {
        public float R;
        public float G;
        public float B;

        public TColor(float r, float g, float b)
        {
            R = r;
            G = g;
            B = b;
        }
    }

    //---- Helpers ---

    public static class CMath
    {
        public const float LargeFloat = 1e30f;

        /// <summary>
        /// 0 to max - 1, from the random stream of the game on this thread.
        /// </summary>
        public static int GetRandomInt(int max)
        {
            return CGameContext.Current.Random.Next(max);
        }

        public static float Lerp(float from, float to, float factor) { return from + (to - from) * factor; }
        public static float Clamp(float value, float min, float max) { return Math.Min(Math.Max(value, min), max); }
        public static float Max(float a, float b) { return Math.Max(a, b); }
        public static int Max(int a, int b) { return Math.Max(a, b); }
    }

    public class CArray<T>
    {
        private readonly List<T> mItems = new List<T>();

        public int Size { get { return mItems.Count; } }

        public T Get(int index)
        {
            return mItems[index];
        }

        internal void Add(T item) { mItems.Add(item); }
        internal void Set(int index, T item) { mItems[index] = item; }
        internal void RemoveAt(int index) { mItems.RemoveAt(index); }
    }

    /// <summary>
    /// Custom properties of a level or a character template, as the parameter files give them.
    /// A missing property reads as 0 or null.
    /// </summary>
    public class CPropertyParser
    {
        private readonly Dictionary<string, JsonElement> mProperties = new Dictionary<string, JsonElement>();

        internal CPropertyParser(JsonElement properties)
        {
            if (properties.ValueKind == JsonValueKind.Object)
            {
                foreach (JsonProperty property in properties.EnumerateObject())
                {
                    mProperties[property.Name] = property.Value;
                }
            }
        }

        public int GetIntProperty(string name)
        {
            JsonElement value;
            return mProperties.TryGetValue(name, out value) ? (int)value.GetDouble() : 0;
        }

        public float GetFloatProperty(string name)
        {
            JsonElement value;
            return mProperties.TryGetValue(name, out value) ? (float)value.GetDouble() : 0f;
        }

        public string GetStringProperty(string name)
        {
            JsonElement value;
            return mProperties.TryGetValue(name, out value) ? value.GetString() : null;
        }
    }

    //---- Platform ---

    /// <summary>
    /// Platform services. This host is a PC demo: the marketplace never sells the game, and only
    /// a test's own call to <see cref="CompletePurchaseForTest"/> ends the demo.
    /// </summary>
    public static class CPlatform
    {
        public static bool IsPC { get { return true; } }
        public static bool IsXbox { get { return false; } }
        public static bool IsDemoVersion { get { return !CGameContext.Current.Purchased; } }

        public static void ShowMarketplaceDialog(PlayerIndex playerIndex)
        {
            CGameContext.Print("marketplace: the game was not bought (player " + playerIndex + ")");
        }

        public static void ShowInviteDialog(PlayerIndex playerIndex)
        {
            CGameContext.Print("invite dialog: " + playerIndex);
            Engine.Online.API.SessionManager.LeaveInvitation();
        }

        /// <summary>
        /// For tests only: completes a purchase as the marketplace would, on the game of this
        /// thread, and tells the open layers and the level.
        /// </summary>
        public static void CompletePurchaseForTest()
        {
            CGameContext.Current.Purchased = true;
            Engine.Gui.API.LayerManager.RaiseGamePurchased();
        }
    }

    //---- Reflection ---

    public static class CReflectionHelper
    {
        /// <summary>
        /// Lets the parameter files name the classes of the calling assembly.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static void AddCurrentAssembly()
        {
            CTypeRegistry.Add(Assembly.GetCallingAssembly());
        }
    }

    /// <summary>
    /// Short access to the managers, as in API.LayerManager.
    /// </summary>
    public static class API
    {
        public class LayerManager : Engine.Gui.API.LayerManager { }
        public class SceneManager : Engine.Graphics.API.SceneManager { }
    }
}
