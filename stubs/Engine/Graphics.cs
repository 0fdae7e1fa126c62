// Stand-in for the game's engine: scene objects and cameras. There is no renderer: lights, models
// and emitters only record what they are set to, and cameras keep their angles and positions.
using System;
using System.Collections.Generic;
using Microsoft.Xna.Framework;

using Engine.Logic;
using Engine.Processes;
using Engine.Shaders;

namespace Engine.Graphics
{
    public interface ILight
    {
        bool Enabled { get; set; }
        float Radius { get; }
        TMatrix Transform { get; set; }
        TColor DiffuseColor { get; set; }
    }

    public interface IModel
    {
        bool Visible { get; set; }
        Matrix Transform { get; set; }
        TVector3 Position { get; set; }
        int GetBoneIndex(string boneName);
        TMatrix GetBoneTransform(int boneIndex);
        void ApplyTransforms();
        void ReplaceMeshTexture(int meshIndex, string textureName);
    }

    public interface IParticleEmitter
    {
        float Rate { get; set; }
        TVector3 Position { get; set; }
    }

    public interface IFreeCamera
    {
    }

    public interface IThirdPersonCamera
    {
        bool Enabled { get; }
        int ListenerIndex { get; set; }
        bool AutoUpdatePosition { get; set; }
        TVector3 Target { get; set; }
        float TargetHeightOffset { get; }
        TVector3 Position { get; set; }
        TVector3 LookAtVector { get; }
        TVector3 RightVector { get; }
        void ResetRotation();
        void LookHorizontal(TAngle angle, bool relative);
        void LookVertical(TAngle angle, bool relative, bool clamp);
        void Roll(TAngle angle, bool relative);
        bool SphereInFrustum(TVector3 center, float radius);
        bool CapsuleInFrustum(TVector3 position, float height, float radius);
    }

    internal sealed class CModel : IModel
    {
        private readonly List<string> mBones = new List<string>();

        public CModel()
        {
            Visible = true;
            Transform = Matrix.Identity;
        }

        public bool Visible { get; set; }
        public Matrix Transform { get; set; }
        public TVector3 Position { get; set; }
        public string Texture { get; private set; }

        public int GetBoneIndex(string boneName)
        {
            if (string.IsNullOrEmpty(boneName))
            {
                return -1;
            }
            if (!mBones.Contains(boneName))
            {
                mBones.Add(boneName);
            }
            return mBones.IndexOf(boneName);
        }

        /// <summary>
        /// A placeholder model's bones all sit at its origin.
        /// </summary>
        public TMatrix GetBoneTransform(int boneIndex)
        {
            return new TMatrix(Transform);
        }

        public void ApplyTransforms()
        {
            if (Position.LengthSq > 0f)
            {
                Matrix transform = Transform;
                transform.Translation = Position;
                Transform = transform;
            }
        }

        public void ReplaceMeshTexture(int meshIndex, string textureName)
        {
            Texture = textureName;
        }
    }

    internal sealed class CParticleEmitter : IParticleEmitter
    {
        public float Rate { get; set; }
        public TVector3 Position { get; set; }
    }

    /// <summary>
    /// A camera that keeps a yaw and a pitch, and sits Distance behind its target.
    /// </summary>
    internal sealed class CThirdPersonCamera : IThirdPersonCamera
    {
        private const float HalfFieldOfView = MathHelper.PiOver4;
        private const float FarDistance = 60f;
        private readonly float mDistance;
        private float mYaw;
        private float mPitch;
        private TVector3 mPosition;

        public CThirdPersonCamera(float distance, float targetHeightOffset)
        {
            mDistance = distance;
            TargetHeightOffset = targetHeightOffset;
            AutoUpdatePosition = true;
        }

        public bool Enabled { get; set; }
        public int ListenerIndex { get; set; }
        public bool AutoUpdatePosition { get; set; }
        public TVector3 Target { get; set; }
        public float TargetHeightOffset { get; private set; }
        public TAngle RollAngle { get; private set; }

        public TVector3 Position
        {
            get { return AutoUpdatePosition ? Target - LookAtVector * mDistance : mPosition; }
            set { mPosition = value; }
        }

        public TVector3 LookAtVector
        {
            get
            {
                float cosPitch = (float)Math.Cos(mPitch);
                return new TVector3((float)Math.Sin(mYaw) * cosPitch, (float)Math.Sin(mPitch), (float)Math.Cos(mYaw) * cosPitch);
            }
        }

        public TVector3 RightVector
        {
            get { return new TVector3(-(float)Math.Cos(mYaw), 0f, (float)Math.Sin(mYaw)); }
        }

        public void ResetRotation()
        {
            mPitch = 0f;
            RollAngle = new TAngle();
        }

        public void LookHorizontal(TAngle angle, bool relative)
        {
            mYaw = relative ? mYaw + angle.Radians : angle.Radians;
        }

        public void LookVertical(TAngle angle, bool relative, bool clamp)
        {
            mPitch = relative ? mPitch + angle.Radians : angle.Radians;
            if (clamp)
            {
                mPitch = MathHelper.Clamp(mPitch, -1.4f, 1.4f);
            }
        }

        public void Roll(TAngle angle, bool relative)
        {
            RollAngle = new TAngle(relative ? RollAngle.Radians + angle.Radians : angle.Radians);
        }

        /// <summary>
        /// In view when within the far distance and the angle from the look vector, widened by
        /// the sphere's own size.
        /// </summary>
        public bool SphereInFrustum(TVector3 center, float radius)
        {
            TVector3 toCenter = center - Position;
            float distance = toCenter.Length;
            if (distance <= radius)
            {
                return true;
            }
            if (distance > FarDistance + radius)
            {
                return false;
            }
            TVector3 look = LookAtVector;
            float cos = (toCenter.X * look.X + toCenter.Y * look.Y + toCenter.Z * look.Z) / distance;
            double angle = Math.Acos(MathHelper.Clamp(cos, -1f, 1f));
            return angle <= HalfFieldOfView + Math.Asin(radius / distance);
        }

        public bool CapsuleInFrustum(TVector3 position, float height, float radius)
        {
            return SphereInFrustum(position + new TVector3(0f, height * 0.5f, 0f), height * 0.5f + radius);
        }
    }

    /// <summary>
    /// A player's cameras: third-person and first-person; one of them is enabled.
    /// </summary>
    public class CCameraGroup : CEntity
    {
        private readonly CThirdPersonCamera mThirdPerson = new CThirdPersonCamera(3f, 1.5f);
        private readonly CThirdPersonCamera mFirstPerson = new CThirdPersonCamera(0f, 1.6f);

        public CCameraGroup(int entityId, int localPlayerIndex, bool splitScreen) : base(entityId)
        {
        }

        public virtual void Activate()
        {
            mThirdPerson.Enabled = true;
            mFirstPerson.Enabled = false;
        }

        public virtual void ChangeCamera()
        {
            mFirstPerson.Target = mThirdPerson.Target;
            mThirdPerson.Enabled = !mThirdPerson.Enabled;
            mFirstPerson.Enabled = !mThirdPerson.Enabled;
            CGameContext.Print(mThirdPerson.Enabled ? "camera third-person" : "camera first-person");
        }

        protected IThirdPersonCamera GetThirdPersonCamera()
        {
            return mThirdPerson;
        }
    }
}

namespace Engine.Graphics.API
{
    public class SceneManager
    {
        protected SceneManager()
        {
        }

        private static CScene Scene
        {
            get { return CGameContext.Current.Get<CScene>(); }
        }

        /// <summary>
        /// The scene's light of that name.
        /// </summary>
        public static ILight GetLight(string name)
        {
            CLight light;
            if (!Scene.Lights.TryGetValue(name, out light))
            {
                light = new CLight();
                Scene.Lights[name] = light;
            }
            return light;
        }

        public static ILight CloneLight(string name, string cloneName)
        {
            CLight light = ((CLight)GetLight(name)).Clone();
            Scene.Lights[cloneName] = light;
            return light;
        }

        public static IModel CreateModel(string name)
        {
            if (string.IsNullOrEmpty(name))
            {
                return null;
            }
            CModel model = new CModel();
            Scene.Models.Add(model);
            return model;
        }

        public static void RemoveModel(IModel model)
        {
            Scene.Models.Remove(model as CModel);
        }

        public static IParticleEmitter CreateParticleEmitter(string name, TVector3 position)
        {
            return new CParticleEmitter { Position = position };
        }
    }

    public static class CameraManager
    {
        /// <summary>
        /// This host's scenes hold no named cameras; each player has its own camera group.
        /// </summary>
        public static T GetCamera<T>(string name) where T : class
        {
            return null;
        }
    }

    internal sealed class CScene
    {
        public readonly Dictionary<string, CLight> Lights = new Dictionary<string, CLight>();
        public readonly List<CModel> Models = new List<CModel>();
    }
}

namespace Engine.Shaders
{
    /// <summary>
    /// A point light's shading settings.
    /// </summary>
    internal sealed class CLight : Engine.Graphics.ILight
    {
        public CLight()
        {
            Radius = 8f;
            DiffuseColor = new TColor(1f, 1f, 1f);
            Transform = TMatrix.Identity;
        }

        public bool Enabled { get; set; }
        public float Radius { get; set; }
        public TMatrix Transform { get; set; }
        public TColor DiffuseColor { get; set; }

        public CLight Clone()
        {
            return (CLight)MemberwiseClone();
        }
    }
}
