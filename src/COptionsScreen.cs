/*
 * Options menu that binds spinners to profile settings. The axis and sensitivity handlers work in
 * two directions: while CopyFromProfile is set, they move the spinner to the stored value and
 * return; otherwise they write the spinner value into the profile and set SaveChanges. Callbacks
 * are registered before base.OnOpen and cleared in OnClose.
 */
using Engine.Games.Action;
using Engine.Gui;
using Engine.Input;
using Engine.Input.API;

namespace AvatarHorror
{
    public class COptionsScreen : COptionsMenu
    {
        //---- Public methods ---

        public COptionsScreen(CLayerParams param)
            : base(param)
        {
        }

        //---- Protected methods ---

        protected override void OnOpen(object param)
        {
            // Register callbacks
            RegisterSpinnerCallback("MusicVolume", OnMusicVolume);
            RegisterSpinnerCallback("SoundVolume", OnSoundVolume);
            RegisterSpinnerCallback("InvertYAxis", OnInvertYAxis);
            RegisterSpinnerCallback("InvertXAxis", OnInvertXAxis);
            RegisterSpinnerCallback("AimingSensitivityX", OnAimingSensitivityX);
            RegisterSpinnerCallback("AimingSensitivityY", OnAimingSensitivityY);
			RegisterSpinnerCallback("Rumble", OnRumbleEnabled);

            // Registration comes before base.OnOpen, so the handlers are in place for anything the
            // base does while opening.
            base.OnOpen(param);
        }

        protected override void OnClose(bool closingAllLayers)
        {
            // Unregister callbacks
            RegisterSpinnerCallback("MusicVolume", null);
            RegisterSpinnerCallback("SoundVolume", null);
            RegisterSpinnerCallback("InvertYAxis", null);
            RegisterSpinnerCallback("InvertXAxis", null);
            RegisterSpinnerCallback("AimingSensitivityX", null);
            RegisterSpinnerCallback("AimingSensitivityY", null);
			RegisterSpinnerCallback("Rumble", null);

            base.OnClose(closingAllLayers);
        }

		/// <summary>
		/// The spinner index itself is the stored setting, so the profile value and CurrentIndex
		/// are the same number in both directions. With no profile data, the change is ignored and
		/// SaveChanges is left as it was.
		/// </summary>
		private void OnInvertYAxis(CSpinner spinner, int spinnerValue)
		{
            // Get Profile data
			CCommonProfileData profileData = GetProfileData();
			if (profileData != null)
			{
			    if (CopyFromProfile)
			    {
					spinner.CurrentIndex = profileData.InvertYAxis;
					return;
			    }

				profileData.InvertYAxis = spinnerValue;
				SaveChanges = true;
			}
		}

		/// <summary>
		/// This handler alone needs CProfileData; if the profile is of another type, the cast gives
		/// null and the spinner is neither updated nor saved.
		/// </summary>
		private void OnInvertXAxis(CSpinner spinner, int spinnerValue)
		{
            // Get Profile data
			CProfileData profileData = GetProfileData() as CProfileData;
			if (profileData != null)
			{
			    if (CopyFromProfile)
			    {
					spinner.CurrentIndex = profileData.InvertXAxis;
					return;
			    }

				profileData.InvertXAxis = spinnerValue;
				SaveChanges = true;
			}
		}

		/// <summary>
		/// Sensitivity is stored as a spinner index: selecting the fourth entry stores 3.
		/// </summary>
		private void OnAimingSensitivityX(CSpinner spinner, int spinnerValue)
		{
            // Get Profile data
			CCommonProfileData profileData = GetProfileData();
			if (profileData != null)
			{
			    if (CopyFromProfile)
			    {
					spinner.CurrentIndex = profileData.AimingSensitivityX;
					return;
			    }

				profileData.AimingSensitivityX = spinnerValue;
				SaveChanges = true;
			}
		}

		private void OnAimingSensitivityY(CSpinner spinner, int spinnerValue)
		{
            // Get Profile data
			CCommonProfileData profileData = GetProfileData();
			if (profileData != null)
			{
			    if (CopyFromProfile)
			    {
					spinner.CurrentIndex = profileData.AimingSensitivityY;
					return;
			    }

				profileData.AimingSensitivityY = spinnerValue;
				SaveChanges = true;
			}
		}
	}
}
