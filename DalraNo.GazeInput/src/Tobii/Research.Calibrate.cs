/*
 * Runs screen-based calibration on the tracker at the usual five points, and once calibration mode
 * is entered, leaves it on every way out.
 */
namespace DalraNo.GazeInput.Tobii
{
	using System.Threading.Tasks;
	using System.Windows;
	using global::Tobii.Research;

	public partial class Research
	{
		/// <summary>
		/// Screen-based calibration at the usual points; true when it is computed and applied.
		/// </summary>
		public async Task<bool> Calibrate(Window parentWindow)
		{
			// Calibration mode is not entered when the tracker cannot be initialized.
			if (!Initialize()) return false;
			var calibration = new ScreenBasedCalibration(_eyeTracker);
			await calibration.EnterCalibrationModeAsync();
			try
			{
				// Any status other than Success at a point stops Show and skips computing.
				var collected = await CalibrationTargets.Show(parentWindow, CalibrationTargets.Usual, async (i, p) =>
					await calibration.CollectDataAsync(new NormalizedPoint2D((float)p.X, (float)p.Y)) == CalibrationStatus.Success);
				if (!collected) return false;
				var result = await calibration.ComputeAndApplyAsync();
				Logger.Debug("Calibration {0}", result.Status);
				return result.Status == CalibrationStatus.Success;
			}
			finally
			{
				// Runs on every exit from the try, including early false and exceptions.
				await calibration.LeaveCalibrationModeAsync();
			}
		}
	}
}
