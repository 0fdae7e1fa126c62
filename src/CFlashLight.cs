using Microsoft.Xna.Framework;

using Engine;
using Engine.Commands;
using Engine.Graphics;
using Engine.Graphics.API;
using Engine.Physics;
using Engine.Physics.API;

using Engine.Games.Action;

namespace AvatarHorror
{
	/// <summary>
	/// Torch carried by a character: a light, a torch model, an animated fire model and a smoke
	/// emitter. Any of these may be missing, so every use checks for null.
	/// </summary>
	public class CFlashLight
	{
		private ILight mLight; // Torch light
		private float mRadius; // Torch light range
		private IModel mModel; // Torch model
		private TMatrix mModelTransform; // Initial torch transformation matrix
		private IModel mFireModel;	// Fire model
		private int mModelBoneIndex;
		private int mFireBoneIndex;
		private int mFireCounter; // Fire animation counter
		private readonly string[] mFireTextures = new string[]
		{
			@"models\torch\fire01",@"models\torch\fire02",@"models\torch\fire03",@"models\torch\fire04",
			@"models\torch\fire05",@"models\torch\fire06",@"models\torch\fire07",@"models\torch\fire08",
			@"models\torch\fire09",@"models\torch\fire10",@"models\torch\fire11",@"models\torch\fire12",
			@"models\torch\fire13",@"models\torch\fire14",@"models\torch\fire15"
		};
		private int mFireTextureIndex; // Current index within the fire textures array
		private IParticleEmitter mSmoke; // Smoke particle emitter
		private bool mGhostMode;
		private TColor mDefaultLightColor; // Default light color
		private TColor mGhostLightColor; // Light color when ghost mode activated

		/// <summary>
		/// Flash light constructor
		/// </summary>
		/// <param name="lightName">The name of the light</param>
		/// <param name="modelName">The name of the model</param>
		/// <param name="modelTransform">Mesh transform</param>
		/// <param name="modelBoneName">The name of the model bone</param>
		/// <param name="fireModelName">The name of the fire model</param>
		/// <param name="fireBoneName">The name of the fire bone</param>
		public CFlashLight (string lightName, string modelName, TMatrix modelTransform, string modelBoneName, string fireModelName, string fireBoneName, 
			bool cloneLight, string clonedLightName)
		{
			// Create the torch light
			if (!string.IsNullOrEmpty (lightName))
			{
				// Cloning gives each character its own light instance; sharing one named light
				// would make every torch move the same light.
				mLight = cloneLight ? 
					API.SceneManager.CloneLight (lightName, clonedLightName) : API.SceneManager.GetLight (lightName);
				if (mLight != null)
				{
					mLight.Enabled = true;
				}
			}

			// The radius is read once at construction; later changes to the light's radius are not
			// reflected.
			mRadius = mLight != null ? mLight.Radius : 0.0f;

			// Create the torch model
			mModel = API.SceneManager.CreateModel (modelName);
			mModelTransform = modelTransform;

			// Create the fire model
			mFireModel = API.SceneManager.CreateModel (fireModelName);

			// Torch model bones
			mModelBoneIndex = -1;
			// Bone indices stay -1 when there is no torch model; Update only reads bones when the
			// model exists.
			mFireBoneIndex = -1;

			// Fire animation
			mFireCounter = 0;
			// Starting at -1 makes the first AnimateFire call always apply a texture, since the
			// computed index is never -1.
			mFireTextureIndex = -1;

			// Smoke particle emitter
			mSmoke = API.SceneManager.CreateParticleEmitter ("Smoke", new TVector3 ());

			// Ghost mode
			mGhostMode = false;
			mDefaultLightColor = new TColor (0.98f, 0.98f, 0.77f);
			mGhostLightColor = new TColor (0.25f, 0.25f, 1.0f);

			// Enable smoke particle emitter by default
			if (mSmoke != null)
			{
				mSmoke.Rate = 1.0f;
			}

			if (mModel != null)
			{
				mModelBoneIndex = mModel.GetBoneIndex (modelBoneName);
				mFireBoneIndex = mModel.GetBoneIndex (fireBoneName);
				if (mLight != null)
				{
					// Places the light on the model bone before the first Update, so it is not
					// left at its default transform.
					mLight.Transform = mModel.GetBoneTransform (mModelBoneIndex);
				}
			}
		}

		public void Release ()
		{
			// Torch light
			if (mLight != null)
			{
				mLight.Enabled = false;
			}
			mLight = null;

			// Torch model
			if (mModel != null)
			{
				mModel.Visible = false;
				API.SceneManager.RemoveModel (mModel);
				mModel = null;
			}

			// Fire model
			if (mFireModel != null)
			{
				mFireModel.Visible = false;
				API.SceneManager.RemoveModel (mFireModel);
				mFireModel = null;
			}

			// Smoke particle emitter
			if (mSmoke != null)
			{
				// Emission is stopped before the reference is dropped, so no smoke keeps spawning
				// after release.
				mSmoke.Rate = 0.0f;
				mSmoke = null;
			}
		}

		/// <summary>
		/// Property used by scripts to get the radius of the torch light.
		/// </summary>
		public float Radius
		{
			get
			{
				return mRadius;
			}
		}

		/// <summary>
		/// Property used by scripts to get and set the torch light Enabled state.
		/// </summary>
		public bool LightEnabled
		{
			get
			{
				if (mLight == null)
					return false;

				return mLight.Enabled;
			}
			set
			{
				if (mLight != null)
				{
					mLight.Enabled = value;
				}
			}
		}

		public bool GhostMode
		{
			get
			{
				return mGhostMode;
			}
			set
			{
				// The colour is only rewritten when the mode actually changes, so setting the same
				// value every frame costs nothing.
				if (mGhostMode != value)
				{
					mGhostMode = value;
					if (mLight != null)
					{
						mLight.DiffuseColor = value ? mGhostLightColor : mDefaultLightColor;
					}
				}
			}
		}

		/// <summary>
		/// Method used by scripts to update flash light models and light transforms.
		/// </summary>
		/// <param name="modelTransform">Torch model transform</param>
		public void Update (ref TMatrix modelTransform)
		{
			// If the torch model is attached to a character bone
			// then update its transform and light transform as well.
			if (mModel != null)
			{
				mModel.Transform = mModelTransform.XnaMatrix * modelTransform.XnaMatrix;
				mModel.ApplyTransforms ();
				if (mLight != null)
				{
					mLight.Transform = mModel.GetBoneTransform (mModelBoneIndex);
				}
			}

			// Update fire model position and animation
			TVector3 firePosition = mModel != null ? mModel.GetBoneTransform (mFireBoneIndex).Translation : new TVector3 ();
			if (mFireModel != null)
			{
				mFireModel.Position = firePosition;
				mFireModel.ApplyTransforms ();

				AnimateFire ();
			}

			// Update smoke position
			if (mSmoke != null)
			{
				mSmoke.Position = firePosition;
			}
		}

		/// <summary>
		/// Method used by scripts to make the torch model invisible.
		/// Example: HideModel ();
		/// </summary>
		public void HideModel ()
		{
			if (mModel != null)
			{
				mModel.Visible = false;
			}
			if (mFireModel != null)
			{
				mFireModel.Visible = false;
			}
			if (mSmoke != null)
			{
				mSmoke.Rate = 0.0f;
			}
		}

		private void AnimateFire ()
		{
			// Each texture shows for two Update calls; with 15 textures the cycle repeats every 30
			// calls. The texture is only swapped when the index changes.
			int index = (mFireCounter / 2) % mFireTextures.Length;
			if (index != mFireTextureIndex && mFireModel != null)
			{
				mFireModel.ReplaceMeshTexture (0, mFireTextures [index]);
				mFireTextureIndex = index;
			}
			++mFireCounter;
		}

	}

}
