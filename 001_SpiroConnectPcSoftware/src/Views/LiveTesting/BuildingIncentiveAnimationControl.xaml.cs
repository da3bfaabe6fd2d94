/*
 * Drives a four-layer building animation (turbine, power, lights, face) from volume readings
 * pushed by an IncentiveAnimationViewModel. The view model's events call SetTargetVolume,
 * SetVolume and ResetAnimation, which only update counters; a 50 ms DispatcherTimer turns those
 * counters into image frames. SetVolume converts each reading into a percentage of the target and
 * raises the lights level, which only grows until a reset. A full lights level makes the face
 * blink. All animation state is held in static fields shared by every instance of the control.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media.Imaging;
using System.Windows.Threading;
using SpiroConnectPcSoftware.ViewModels.LiveTesting;

namespace SpiroConnectPcSoftware.Views.LiveTesting
{
    /// <summary>
    /// BuildingIncentiveAnimationControl.xaml 的互動邏輯
    /// </summary>
    public partial class BuildingIncentiveAnimationControl : UserControl
    {
        /// <summary>
        /// Created in OnDataContextChanged, so it is null until a non-null view model arrives; the
        /// empty catch blocks in the Loaded and Unloaded handlers absorb the exception a call on it
        /// raises before then.
        /// </summary>
        private DispatcherTimer timerFace;

        /// <summary>
        /// Frame counters are static, so every instance of this control reads and advances the same
        /// values; turbine is 0–5 while running and 40 after ResetAnimation.
        /// </summary>
        private static int turbine;
        private static int power = 0;
        /// <summary>
        /// Lights level is 0–20 once SetVolume has run, and 40 after ResetAnimation, a value that
        /// matches no frame.
        /// </summary>
        private static int lights;
        private static int face = 0;
        private static double _targetVolume;
        /// <summary>
        /// Largest magnitude of any negative reading since reset, added to every reading so a dip
        /// below zero becomes the zero point.
        /// </summary>
        private static double _volumeShift;
        private static double _percent;
        /// <summary>
        /// Highest percentage reached since reset; lights are recalculated only when it is
        /// exceeded, so they never drop before a reset.
        /// </summary>
        private static double _maxPercent;
        /// <summary>
        /// Used as a 0/1 flag: 0 means the next SetVolume call must restart the turbine, lights and
        /// face counters.
        /// </summary>
        private static double _animationStarted;
        /// <summary>
        /// Alternates between 1 and 0 on every tick; starting at 1 makes the first tick run the
        /// lights and face branch.
        /// </summary>
        private static int toggler = 1;

        public BuildingIncentiveAnimationControl()
        {
            InitializeComponent();
            DataContextChanged += OnDataContextChanged;
        }

        private void OnDataContextChanged(object sender, DependencyPropertyChangedEventArgs e)
        {
            // A non-null DataContext of any other type throws InvalidCastException here; a null
            // one skips all setup.
            var viewModel = (IncentiveAnimationViewModel) e.NewValue;
            if (viewModel is not null)
            {
                viewModel.AnimationReset += (o, args) => { ResetAnimation(); };
                viewModel.TargetVolumeUpdated += (o, value) => { SetTargetVolume(value); };
                viewModel.VolumeUpdated += (o, value) => { SetVolume(value); };

                // Pulls the current target at once so percentages are correct before any
                // TargetVolumeUpdated event fires.
                SetTargetVolume(viewModel.TargetVolume);
                ResetAnimation();

                // Stopping the previous timer before replacing it keeps a single timer ticking for
                // this control.
                timerFace?.Stop();
                // Because the branches alternate, each one runs every 100 ms.
                timerFace = new DispatcherTimer
                {
                    Interval = new TimeSpan(0, 0, 0, 0, 50)
                };

                timerFace.Tick += TimerFaceOnTick;
                timerFace.Start();
            }
        }

        private void TimerFaceOnTick(object sender, EventArgs eventArgs)
        {
            // One tick advances turbine and power, the next advances lights and face.
            if (toggler == 0)
            {
                toggler = 1;
                {
                    // With turbine at 40 after a reset, no case matches and the increment never
                    // reaches 6, so the turbine stays on its reset frame until SetVolume sets the
                    // counter to 0.
                    switch (turbine)
                    {
                        case 0:
                            this.pictureBoxTurbine.Source = new BitmapImage(new Uri("/SpiroConnectPcSoftware;component/Incentives/turbine1.png", UriKind.Relative));
                            break;
                        case 1:
                            this.pictureBoxTurbine.Source = new BitmapImage(new Uri("/SpiroConnectPcSoftware;component/Incentives/turbine2.png", UriKind.Relative));
                            break;
                        case 2:
                            this.pictureBoxTurbine.Source = new BitmapImage(new Uri("/SpiroConnectPcSoftware;component/Incentives/turbine3.png", UriKind.Relative));
                            break;
                        case 3:
                            this.pictureBoxTurbine.Source = new BitmapImage(new Uri("/SpiroConnectPcSoftware;component/Incentives/turbine4.png", UriKind.Relative));
                            break;
                        case 4:
                            this.pictureBoxTurbine.Source = new BitmapImage(new Uri("/SpiroConnectPcSoftware;component/Incentives/turbine5.png", UriKind.Relative));
                            break;
                        case 5:
                            this.pictureBoxTurbine.Source = new BitmapImage(new Uri("/SpiroConnectPcSoftware;component/Incentives/turbine6.png", UriKind.Relative));
                            break;
                        case 6:
                            this.pictureBoxTurbine.Source = new BitmapImage(new Uri("/SpiroConnectPcSoftware;component/Incentives/turbine7.png", UriKind.Relative));
                            break;
                    }

                    // Cycles 0–5, giving a six-frame rotation of 600 ms.
                    if (++turbine == 6) turbine = 0;
                }

                switch (power)
                {
                    case 0:
                        this.pictureBoxPower.Source = new BitmapImage(new Uri("/SpiroConnectPcSoftware;component/Incentives/power0.png", UriKind.Relative));
                        break;
                    case 1:
                        this.pictureBoxPower.Source = new BitmapImage(new Uri("/SpiroConnectPcSoftware;component/Incentives/power1.png", UriKind.Relative));
                        break;
                    case 2:
                        this.pictureBoxPower.Source = new BitmapImage(new Uri("/SpiroConnectPcSoftware;component/Incentives/power2.png", UriKind.Relative));
                        break;
                    case 3:
                        this.pictureBoxPower.Source = new BitmapImage(new Uri("/SpiroConnectPcSoftware;component/Incentives/power3.png", UriKind.Relative));
                        break;
                    case 4:
                        this.pictureBoxPower.Source = new BitmapImage(new Uri("/SpiroConnectPcSoftware;component/Incentives/power4.png", UriKind.Relative));
                        break;
                }

                // Cycles 0–3 and is never parked at a sentinel, so the power frames keep changing
                // even before the first reading.
                if (++power == 4) power = 0;
            }
            else
            {
                toggler = 0;

                //Show on/off + Lights
                switch (lights)
                {
                    // Lights at 40 after a reset match no case, leaving the lights0 image that
                    // ResetAnimation set.
                    case 0:
                        this.pictureBoxLights.Source = new BitmapImage(new Uri("/SpiroConnectPcSoftware;component/Incentives/lights0.png", UriKind.Relative));
                        break;
                    case 1:
                        this.pictureBoxLights.Source = new BitmapImage(new Uri("/SpiroConnectPcSoftware;component/Incentives/lights1.png", UriKind.Relative));
                        break;
                    case 2:
                        this.pictureBoxLights.Source = new BitmapImage(new Uri("/SpiroConnectPcSoftware;component/Incentives/lights2.png", UriKind.Relative));
                        break;
                    case 3:
                        this.pictureBoxLights.Source = new BitmapImage(new Uri("/SpiroConnectPcSoftware;component/Incentives/lights3.png", UriKind.Relative));
                        break;
                    case 4:
                        this.pictureBoxLights.Source = new BitmapImage(new Uri("/SpiroConnectPcSoftware;component/Incentives/lights4.png", UriKind.Relative));
                        break;
                    case 5:
                        this.pictureBoxLights.Source = new BitmapImage(new Uri("/SpiroConnectPcSoftware;component/Incentives/lights5.png", UriKind.Relative));
                        break;
                    case 6:
                        this.pictureBoxLights.Source = new BitmapImage(new Uri("/SpiroConnectPcSoftware;component/Incentives/lights6.png", UriKind.Relative));
                        break;
                    case 7:
                        this.pictureBoxLights.Source = new BitmapImage(new Uri("/SpiroConnectPcSoftware;component/Incentives/lights7.png", UriKind.Relative));
                        break;
                    case 8:
                        this.pictureBoxLights.Source = new BitmapImage(new Uri("/SpiroConnectPcSoftware;component/Incentives/lights8.png", UriKind.Relative));
                        break;
                    case 9:
                        this.pictureBoxLights.Source = new BitmapImage(new Uri("/SpiroConnectPcSoftware;component/Incentives/lights9.png", UriKind.Relative));
                        break;
                    case 10:
                        this.pictureBoxLights.Source = new BitmapImage(new Uri("/SpiroConnectPcSoftware;component/Incentives/lights10.png", UriKind.Relative));
                        break;
                    case 11:
                        this.pictureBoxLights.Source = new BitmapImage(new Uri("/SpiroConnectPcSoftware;component/Incentives/lights11.png", UriKind.Relative));
                        break;
                    case 12:
                        this.pictureBoxLights.Source = new BitmapImage(new Uri("/SpiroConnectPcSoftware;component/Incentives/lights12.png", UriKind.Relative));
                        break;
                    case 13:
                        this.pictureBoxLights.Source = new BitmapImage(new Uri("/SpiroConnectPcSoftware;component/Incentives/lights13.png", UriKind.Relative));
                        break;
                    case 14:
                        this.pictureBoxLights.Source = new BitmapImage(new Uri("/SpiroConnectPcSoftware;component/Incentives/lights14.png", UriKind.Relative));
                        break;
                    case 15:
                        this.pictureBoxLights.Source = new BitmapImage(new Uri("/SpiroConnectPcSoftware;component/Incentives/lights15.png", UriKind.Relative));
                        break;
                    case 16:
                        this.pictureBoxLights.Source = new BitmapImage(new Uri("/SpiroConnectPcSoftware;component/Incentives/lights16.png", UriKind.Relative));
                        break;
                    case 17:
                        this.pictureBoxLights.Source = new BitmapImage(new Uri("/SpiroConnectPcSoftware;component/Incentives/lights17.png", UriKind.Relative));
                        break;
                    case 18:
                        this.pictureBoxLights.Source = new BitmapImage(new Uri("/SpiroConnectPcSoftware;component/Incentives/lights18.png", UriKind.Relative));
                        break;
                    case 19:
                        this.pictureBoxLights.Source = new BitmapImage(new Uri("/SpiroConnectPcSoftware;component/Incentives/lights19.png", UriKind.Relative));
                        break;
                    case 20:
                        this.pictureBoxLights.Source = new BitmapImage(new Uri("/SpiroConnectPcSoftware;component/Incentives/lights20.png", UriKind.Relative));
                        break;
                }


                // Only a full lights level (100% of target or more) starts the face blink.
                if (lights == 20)
                {
                    switch (face)
                    {
                        case 0:
                            this.pictureBoxFace.Source = new BitmapImage(new Uri("/SpiroConnectPcSoftware;component/Incentives/face0.png", UriKind.Relative));
                            break;
                        case 5:
                            this.pictureBoxFace.Source = new BitmapImage(new Uri("/SpiroConnectPcSoftware;component/Incentives/face1.png", UriKind.Relative));
                            break;
                    }

                    // Counter runs 0–10; face0 is shown at 0 and face1 at 5, so face0 holds for 5
                    // runs (500 ms) and face1 for 6 runs (600 ms).
                    if (++face > 10) face = 0;
                }
                else
                {
                    // Below full, the face is forced back to face0 on every lights tick.
                    this.pictureBoxFace.Source = new BitmapImage(new Uri("/SpiroConnectPcSoftware;component/Incentives/face0.png", UriKind.Relative));
                }
            }
        }

        /// <summary>
        /// Shows the first frame of each layer and parks turbine and lights at 40 so the timer
        /// leaves them still until SetVolume restarts them.
        /// </summary>
        public void ResetAnimation()
        {
            _animationStarted = 0;

            pictureBoxPower.Source = new BitmapImage(new Uri("/SpiroConnectPcSoftware;component/Incentives/power0.png", UriKind.Relative));

            pictureBoxTurbine.Source = new BitmapImage(new Uri("/SpiroConnectPcSoftware;component/Incentives/turbine1.png", UriKind.Relative));

            pictureBoxFace.Source = new BitmapImage(new Uri("/SpiroConnectPcSoftware;component/Incentives/face0.png", UriKind.Relative));

            pictureBoxLights.Source = new BitmapImage(new Uri("/SpiroConnectPcSoftware;component/Incentives/lights0.png", UriKind.Relative));

            turbine = 40;
            power = 0;
            lights = 40;
            face = 0;
            _percent = 0;
            _maxPercent = 0;
            _volumeShift = 0;
        }

        /// <summary>
        /// Stored as given; no check is made for zero, and SetVolume divides by it.
        /// </summary>
        public void SetTargetVolume(double volume)
        {
            _targetVolume = volume;
        }

        public void SetVolume(double volume)
        {
            // The first reading after a reset moves turbine and lights from their parked value of
            // 40 back to 0.
            if (_animationStarted == 0)
            {
                _animationStarted = 1;
                turbine = 0;
                lights = 0;
                face = 0;
            }

            // Example: a reading of -0.2 sets the shift to 0.2, so that reading itself gives 0%.
            if (volume < 0)
            {
                var absVolume = Math.Abs(volume);
                if (absVolume > _volumeShift) _volumeShift = absVolume;
            }

            // Example: target 2.0, shift 0.2, reading 1.0 gives (1.2 / 2.0) × 100 = 60%.
            _percent = (((volume + _volumeShift) / _targetVolume) * 100);

            if (_percent > _maxPercent)
            {
                _maxPercent = _percent;

                // The cast truncates the percentage before integer division: 60% gives 12 and
                // 99.9% gives 19. The value is capped at 20, the highest frame.
                lights = (int) _percent / 5;
                if (lights > 20) lights = 20;
            }
        }

        /// <summary>
        /// Stops the shared frame updates while the control is out of the visual tree.
        /// </summary>
        private void UserControl_Unloaded(object sender, RoutedEventArgs e)
        {
            try
            {
                timerFace.Stop();
            }
            catch
            {
            }
        }

        /// <summary>
        /// Restarts the timer when the control is shown again after an unload.
        /// </summary>
        private void UserControl_Loaded(object sender, RoutedEventArgs e)
        {
            try
            {
                timerFace.Start();
            }
            catch
            {
            }
        }
    }
}
