using System;

using Microsoft.Xna.Framework;

using Engine;
using Engine.Animation;
using Engine.Audio.API;
using Engine.Games;
using Engine.Graphics;
using Engine.Graphics.API;
using Engine.Gui;
using Engine.Gui.API;
using Engine.Input;
using Engine.Input.API;
using Engine.Logic;
using Engine.Online;
using Engine.Online.API;
using Engine.Physics;
using Engine.Physics.API;
using Engine.Processes;
using Engine.Serialization;

using Engine.Games.Action;

namespace AvatarHorror
{

	/// <summary>
	/// Camera group for one local player that wraps the third-person camera and exposes it to
	/// scripts; every accessor falls back to a default when that camera is missing or disabled.
	/// </summary>
	public class CPlayerCamera : CCameraGroup
	{
		private int mListenerIndex;
		private TVector3 mFreezePosition;

		/// <summary>
		/// The local player index doubles as the audio listener index, so each split-screen player
		/// hears from their own camera.
		/// </summary>
		public CPlayerCamera (int entityId, int localPlayerIndex, bool splitScreen) 
			: base (entityId, localPlayerIndex, splitScreen) 
		{
			mListenerIndex = localPlayerIndex;
		}

		public override void Release ()
		{
			base.Release ();
		}

		public override void Activate ()
		{
			base.Activate ();
			IThirdPersonCamera camera = GetThirdPersonCamera ();
			if (camera != null)
			{
				camera.ResetRotation ();
				camera.ListenerIndex = mListenerIndex;
				camera.AutoUpdatePosition = true;
			}
		}

		public override void Update (TTime elapsed)
		{
			base.Update (elapsed);
		}

		public override void ChangeCamera ()
		{
			base.ChangeCamera ();
			// A zero elapsed time refreshes the newly selected camera at once, without advancing
			// any time-based motion.
			Update (new TTime ());
		}

		/// <summary>
		/// Property used by scripts to check the type of camera.
		/// Example: if (Camera.IsThirdPerson) { ... }
		/// </summary>
		public bool IsThirdPerson
		{
			get
			{
				IThirdPersonCamera camera = GetThirdPersonCamera ();
				return camera != null && camera.Enabled;
			}
		}

		/// <summary>
		/// Property used by scripts to track a target.
		/// Example: Camera.Target = new Vector3 (0,10,0);
		/// </summary>
		public TVector3 Target
		{
			set
			{
				IThirdPersonCamera camera = GetThirdPersonCamera ();
				if (camera != null && camera.Enabled)
				{
					// The target is raised by the camera's height offset, so scripts pass a
					// ground-level point and the camera aims above it.
					camera.Target = value + new TVector3 (0.0f, camera.TargetHeightOffset, 0.0f);
				}
			}
		}

		/// <summary>
		/// Property used by scripts to retrieve camera position.
		/// Example: Vector3 pos = Camera.Position;
		/// </summary>
		public TVector3 Position
		{
			get
			{
				IThirdPersonCamera camera = GetThirdPersonCamera ();
				if (camera == null || !camera.Enabled)
				{
					// With no enabled camera this returns the origin, so callers cannot tell that
					// apart from a camera really placed at the origin.
					return new TVector3 ();
				}
				return camera.Position;
			}
		}

		/// <summary>
		/// Property used by scripts to retrieve and set the camera look at vector.
		/// Example: Vector3 lookAt = Camera.LookAtVector;
		/// </summary>
		public TVector3 LookAtVector
		{
			get
			{
				IThirdPersonCamera camera = GetThirdPersonCamera ();
				if (camera == null || !camera.Enabled)
				{
					return new TVector3 (0, 0, 1);
				}
				return camera.LookAtVector;
			}
			set
			{
				IThirdPersonCamera camera = GetThirdPersonCamera ();
				if (camera != null && camera.Enabled)
				{
					// Only the horizontal angle of the given vector is used and the pitch is reset
					// to level; any vertical component of the vector is dropped.
					camera.LookHorizontal (value.AngleXZ, false);
					camera.LookVertical (new TAngle (), false, false);
				}
			}
		}

		/// <summary>
		/// Property used by scripts to retrieve the camera right vector.
		/// Example: Vector3 rightVec = Camera.RightVector;
		/// </summary>
		public TVector3 RightVector
		{
			get
			{
				IThirdPersonCamera camera = GetThirdPersonCamera ();
				if (camera == null || !camera.Enabled)
				{
					return new TVector3 (1, 0, 0);
				}
				return camera.RightVector;
			}
		}

		/// <summary>
		/// Method used by scripts to rotate the camera horizontaly.
		/// Example: Camera.LookHorizontal (4.0f.ToRadians ());
		/// </summary>
		public void LookHorizontal (TAngle increment)
		{
			IThirdPersonCamera camera = GetThirdPersonCamera ();
			if (camera != null && camera.Enabled)
			{
				camera.LookHorizontal (increment, true);
			}
		}

		/// <summary>
		/// Method used by scripts to rotate the camera vertically.
		/// Example: Camera.LookVertical (4.0f.ToRadians ());
		/// </summary>
		public void LookVertical (TAngle increment)
		{
			IThirdPersonCamera camera = GetThirdPersonCamera ();
			if (camera != null && camera.Enabled)
			{
				camera.LookVertical (increment, true, true);
			}
		}

		/// <summary>
		/// Method used by scripts to check if the specified sphere is visible by the player.
		/// Example: bool isVisible = Camera.SphereInFrustum (position, 5.0f, true);
		/// </summary>
		public bool SphereInFrustum (TVector3 center, float radius, bool checkRayCollision)
		{
			bool result = false;
			IThirdPersonCamera camera = GetThirdPersonCamera ();
			if (camera != null && camera.Enabled)
			{
				result = camera.SphereInFrustum (center, radius);
				if (result)
				{
					if (checkRayCollision)
					{
						// The ray test runs only after the frustum test passes, so the more costly
						// collision query is skipped for spheres off screen.
						result = !RayCollision (center);
					}
				}
			}
			return result;
		}

		/// <summary>
		/// Method used by scripts to check if the specified capsule is visible by the player.
		/// Example: bool isVisible = Camera.CapsuleInFrustum (position, 1, 0.25f, true);
		/// </summary>
		public bool CapsuleInFrustum (TVector3 position, float height, float radius, bool checkRayCollision)
		{
			bool result = false;
			IThirdPersonCamera camera = GetThirdPersonCamera ();
			if (camera != null && camera.Enabled)
			{
				result = camera.CapsuleInFrustum (position, height, radius);
				if (result)
				{
					if (checkRayCollision)
					{
						// The ray aims at three quarters of the capsule height, roughly head
						// height; for a height of 1 the target sits 0.75 above the base.
						TVector3 target = position + new TVector3 (0, height * 0.75f, 0);
						result = !RayCollision (target);
					}
				}
			}
			return result;
		}

		private bool RayCollision (TVector3 target)
		{
			// The ray starts at the camera position. Its length is the distance to the target, so
			// geometry beyond the target does not block it.
			TVector3 origin = Position;
			TVector3 direction = target - origin;
			float length = direction.Length;
			direction.Normalize ();
			return Simulator.CollisionDetector.RayIntersectsAnything (origin, direction, length);
		}

		/// <summary>
		/// Method used by scripts to freeze the camera at the specified position and target.
		/// Example: Camera.Freeze (new Vector3 (0,10,0), new Vector3 (1,20,0));
		/// </summary>
		public void Freeze (TVector3 position, TVector3 target)
		{
			IThirdPersonCamera camera = GetThirdPersonCamera ();
			if (camera != null && camera.Enabled)
			{
				camera.Position = position;
				camera.Target = target;
				camera.AutoUpdatePosition = false;
				// The frozen position is kept because Fall animates from it; Fall before any
				// Freeze starts from the zero vector.
				mFreezePosition = position;
			}
		}

		/// <summary>
		/// Method used by scripts to make the camera resume its normal behavior.
		/// Example: Camera.Unfreeze ();
		/// </summary>
		public void Unfreeze ()
		{
			IThirdPersonCamera camera = GetThirdPersonCamera ();
			if (camera != null && camera.Enabled)
			{
				camera.ResetRotation ();
				camera.AutoUpdatePosition = true;
			}
		}

		/// <summary>
		/// Factor runs from 0 to 1: the camera drops one unit below the frozen position and rolls
		/// up to 60 degrees, so at 0.5 it is half a unit down with a 30 degree roll.
		/// </summary>
		public void Fall (float factor)
		{
			IThirdPersonCamera camera = GetThirdPersonCamera ();
			if (camera != null && camera.Enabled)
			{
				TVector3 targetPosition = mFreezePosition - new TVector3 (0, 1, 0);
				camera.Position = mFreezePosition.Lerp (targetPosition, factor);
				camera.Roll (new TAngle (60.0f * factor, TAngle.EUnits.Degrees), false);
			}
		}

	}

}
