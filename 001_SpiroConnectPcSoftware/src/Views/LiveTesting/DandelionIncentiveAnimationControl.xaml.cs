/*
 * Plays a dandelion image sequence whose frame follows how much of a target volume the user has
 * reached. When the DataContext is set, the view model's events are wired up: SetTargetVolume
 * stores the goal, SetVolume turns each volume reading into a percentage, and ResetAnimation
 * clears progress. A 50 ms DispatcherTimer reads that percentage on each tick and picks a frame.
 * At zero it alternates two idle frames; below 100 it moves forward only, through frames chosen by
 * percentage; once 100 is reached it latches into a fixed closing sequence counted in ticks. All
 * progress state is held in static fields, which the event handlers and the timer share with each
 * other and with any other instance of this control.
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
    /// Interaction logic for DandelionIncentiveAnimationControl.xaml
    /// </summary>
    public partial class DandelionIncentiveAnimationControl : UserControl
    {
        /// <summary>
        /// Goal volume that SetVolume divides by to get a percentage; set from the view model's
        /// TargetVolume and its TargetVolumeUpdated event. Being static, it is shared by every
        /// instance of the control.
        /// </summary>
        private static double _targetVolume;
        /// <summary>
        /// Offset added to every volume reading before the percentage is taken. It holds the
        /// largest magnitude of any negative reading seen since the last ResetAnimation, so a
        /// reading of -0.2 lifts later readings by 0.2.
        /// </summary>
        private static double _volumeShift;
        /// <summary>
        /// Latest percentage of the target computed by SetVolume. The timer tick reads it,
        /// truncates it to an int and caps it at 100 to choose a frame.
        /// </summary>
        private static double _percent;
        /// <summary>
        /// Highest _percent computed since the last ResetAnimation; SetVolume raises it and
        /// ResetAnimation zeroes it.
        /// </summary>
        private static double _maxPercent;
        /// <summary>
        /// Flip-flop between 1 and 0 that alternates the two idle frames on each tick while the
        /// percentage reads 0.
        /// </summary>
        private static int toggler = 1;
        /// <summary>
        /// Highest whole percentage already drawn, so frames only move forward. -1 means nothing
        /// has been drawn since the last reset, which lets a first reading of 1 pass the
        /// forward-only check. Once it is set to 100, the closing sequence runs on every non-zero
        /// tick until ResetAnimation sets it back to -1.
        /// </summary>
        private static int lastPercentage = -1;
        /// <summary>
        /// Tick counter for the closing sequence once 100 percent has been reached. 0 shows the
        /// first closing frame, 1 to 10 hold it, and 11 to 23 step through the rest. It returns to
        /// 0 whenever a tick sees a percentage of 0.
        /// </summary>
        private static int fieldRef = 0;
        /// <summary>
        /// Timer that drives every frame change. It is created or replaced each time a view model
        /// is assigned, and stopped and restarted by the Unloaded and Loaded handlers.
        /// </summary>
        private DispatcherTimer timerFace;

        /// <summary>
        /// Wiring to the view model is deferred to OnDataContextChanged, because the DataContext is
        /// not known during construction.
        /// </summary>
        public DandelionIncentiveAnimationControl()
        {
            InitializeComponent();
            // Subscribing here means a later DataContext assignment rewires events, resets the
            // animation and starts a fresh timer, rather than happening only once.
            DataContextChanged += OnDataContextChanged;
        }

        /// <summary>
        /// Connects a newly assigned view model to this control and restarts the frame timer. The
        /// new DataContext is cast directly, so a value of another type throws
        /// InvalidCastException. A null value passes the cast and skips every step, which leaves
        /// any existing timer running.
        /// </summary>
        private void OnDataContextChanged(object sender, DependencyPropertyChangedEventArgs e)
        {
            var vm = (IncentiveAnimationViewModel)e.NewValue;
            if (vm != null)
            {
                // Each event is forwarded through a lambda to the matching public method. The view
                // model drives progress only through these three calls, and the timer only reads
                // what they store.
                vm.AnimationReset += (o, args) => ResetAnimation();
                vm.TargetVolumeUpdated += (o, value) => SetTargetVolume(value);
                vm.VolumeUpdated += (o, value) => SetVolume(value);

                // The target is copied before the reset so that the first SetVolume after the
                // assignment divides by this view model's goal and not a value left from an
                // earlier one.
                SetTargetVolume(vm.TargetVolume);
                // Clears static progress left by an earlier view model or another instance and
                // shows the first frame before the timer begins ticking.
                ResetAnimation();

                // Any previous timer is stopped and its handler removed first, so only one timer
                // calls TimerFaceOnTick; two timers would advance the closing sequence counter
                // twice per interval.
                if (timerFace != null)
                {
                    timerFace.Stop();
                    timerFace.Tick -= TimerFaceOnTick;
                }

                // 50 ms gives about 20 frame checks per second. At this rate the closing sequence,
                // which lasts 24 ticks, plays out in roughly 1.2 seconds.
                timerFace = new DispatcherTimer { Interval = new TimeSpan(0, 0, 0, 0, 50) };
                timerFace.Tick += TimerFaceOnTick;
                timerFace.Start();
            }
        }

        /// <summary>
        /// Chooses the displayed frame from the current percentage on each timer tick. _percent is
        /// truncated toward zero, so 99.9 becomes 99 and -0.5 becomes 0, and any value over 100 is
        /// capped at 100. Exactly one of three branches then runs: idle at 0, forward-only progress
        /// below 100, or the latched closing sequence. A negative value such as -5 enters the
        /// progress branch and returns at the forward-only check, because it is never greater than
        /// lastPercentage.
        /// </summary>
        private void TimerFaceOnTick(object sender, EventArgs eventArgs)
        {
            // Cast a float for percentage value
            var percentage = (int)_percent;

            // Keep the value a percentage
            if (percentage > 100)
                percentage = 100;

            // We don't need to change the image if the user hasn't blown yet
            if (percentage == 0)
            {
                // Zeroing the counter here means that, after ResetAnimation puts _percent back to
                // 0, the next tick rewinds the closing sequence before it can play again.
                fieldRef = 0;
                // Sets the interval back to 50 ms, the same value the timer was created with.
                timerFace.Interval = new TimeSpan(0, 0, 0, 0, 50);
                // Alternates the two idle frames on successive ticks: with toggler at 1 the primed
                // frame is shown and toggler becomes 0, and the next tick shows the plain first
                // frame and sets toggler to 1. This makes a 100 ms blink cycle.
                if (toggler == 0)
                {
                    toggler = 1;
                    // Shows the plain first frame; the other idle frame is the same name with an
                    // underscore suffix.
                    pictureBoxBg.Source =
                        new BitmapImage(
                            new Uri(@"/SpiroConnectPcSoftware;component/Incentives/Dandelion/dandelion000.jpg",
                                UriKind.Relative));
                }
                else
                {
                    toggler = 0;
                    pictureBoxBg.Source =
                        new BitmapImage(
                            new Uri(@"/SpiroConnectPcSoftware;component/Incentives/Dandelion/dandelion000_.jpg",
                                UriKind.Relative));
                }

                // Returning here keeps an idle tick from changing lastPercentage or fieldRef
                // through the branches below.
                return;
            }

            // But if they have blown, we want to change the picture based on their percentage of blow
            if (percentage < 100 && lastPercentage != 100)
            {
                // Don't let the animation go backwards, because you could contract and mess up what the user does
                if (percentage <= lastPercentage)
                    return;

                // Recorded before the switch, so a percentage that gives the same frame as the
                // last one still raises the floor that the forward-only check compares against.
                lastPercentage = percentage;
                // Maps each whole percentage from 1 to 99 to a progress frame. Frames step one per
                // percent at first and then more slowly, so several percentages share a frame near
                // the top. For example, a reading of 56.7 percent truncates to 56 and shows frame
                // 055, the same frame as 55.
                switch (percentage)
                {
                    case 0:
                        pictureBoxBg.Source =
                            new BitmapImage(new Uri(@"/SpiroConnectPcSoftware;component/Incentives/Dandelion/dandelion000.jpg", UriKind.Relative));
                        break;

                    // From 1 to 49 the frame number is the percentage plus one: 1 shows frame 002
                    // and 49 shows frame 050.
                    case 1:
                        pictureBoxBg.Source =
                            new BitmapImage(new Uri(@"/SpiroConnectPcSoftware;component/Incentives/Dandelion/dandelion002.jpg", UriKind.Relative));
                        break;

                    case 2:
                        pictureBoxBg.Source =
                            new BitmapImage(new Uri(@"/SpiroConnectPcSoftware;component/Incentives/Dandelion/dandelion003.jpg", UriKind.Relative));
                        break;

                    case 3:
                        pictureBoxBg.Source =
                            new BitmapImage(new Uri(@"/SpiroConnectPcSoftware;component/Incentives/Dandelion/dandelion004.jpg", UriKind.Relative));
                        break;

                    case 4:
                        pictureBoxBg.Source =
                            new BitmapImage(new Uri(@"/SpiroConnectPcSoftware;component/Incentives/Dandelion/dandelion005.jpg", UriKind.Relative));
                        break;

                    case 5:
                        pictureBoxBg.Source =
                            new BitmapImage(new Uri(@"/SpiroConnectPcSoftware;component/Incentives/Dandelion/dandelion006.jpg", UriKind.Relative));
                        break;

                    case 6:
                        pictureBoxBg.Source =
                            new BitmapImage(new Uri(@"/SpiroConnectPcSoftware;component/Incentives/Dandelion/dandelion007.jpg", UriKind.Relative));
                        break;

                    case 7:
                        pictureBoxBg.Source =
                            new BitmapImage(new Uri(@"/SpiroConnectPcSoftware;component/Incentives/Dandelion/dandelion008.jpg", UriKind.Relative));
                        break;

                    case 8:
                        pictureBoxBg.Source =
                            new BitmapImage(new Uri(@"/SpiroConnectPcSoftware;component/Incentives/Dandelion/dandelion009.jpg", UriKind.Relative));
                        break;

                    case 9:
                        pictureBoxBg.Source =
                            new BitmapImage(new Uri(@"/SpiroConnectPcSoftware;component/Incentives/Dandelion/dandelion010.jpg", UriKind.Relative));
                        break;

                    case 10:
                        pictureBoxBg.Source =
                            new BitmapImage(new Uri(@"/SpiroConnectPcSoftware;component/Incentives/Dandelion/dandelion011.jpg", UriKind.Relative));
                        break;

                    case 11:
                        pictureBoxBg.Source =
                            new BitmapImage(new Uri(@"/SpiroConnectPcSoftware;component/Incentives/Dandelion/dandelion012.jpg", UriKind.Relative));
                        break;

                    case 12:
                        pictureBoxBg.Source =
                            new BitmapImage(new Uri(@"/SpiroConnectPcSoftware;component/Incentives/Dandelion/dandelion013.jpg", UriKind.Relative));
                        break;

                    case 13:
                        pictureBoxBg.Source =
                            new BitmapImage(new Uri(@"/SpiroConnectPcSoftware;component/Incentives/Dandelion/dandelion014.jpg", UriKind.Relative));
                        break;

                    case 14:
                        pictureBoxBg.Source =
                            new BitmapImage(new Uri(@"/SpiroConnectPcSoftware;component/Incentives/Dandelion/dandelion015.jpg", UriKind.Relative));
                        break;

                    case 15:
                        pictureBoxBg.Source =
                            new BitmapImage(new Uri(@"/SpiroConnectPcSoftware;component/Incentives/Dandelion/dandelion016.jpg", UriKind.Relative));
                        break;

                    case 16:
                        pictureBoxBg.Source =
                            new BitmapImage(new Uri(@"/SpiroConnectPcSoftware;component/Incentives/Dandelion/dandelion017.jpg", UriKind.Relative));
                        break;

                    case 17:
                        pictureBoxBg.Source =
                            new BitmapImage(new Uri(@"/SpiroConnectPcSoftware;component/Incentives/Dandelion/dandelion018.jpg", UriKind.Relative));
                        break;

                    case 18:
                        pictureBoxBg.Source =
                            new BitmapImage(new Uri(@"/SpiroConnectPcSoftware;component/Incentives/Dandelion/dandelion019.jpg", UriKind.Relative));
                        break;
                    case 19:
                        pictureBoxBg.Source =
                            new BitmapImage(new Uri(@"/SpiroConnectPcSoftware;component/Incentives/Dandelion/dandelion020.jpg", UriKind.Relative));
                        break;

                    case 20:
                        pictureBoxBg.Source =
                            new BitmapImage(new Uri(@"/SpiroConnectPcSoftware;component/Incentives/Dandelion/dandelion021.jpg", UriKind.Relative));
                        break;

                    case 21:
                        pictureBoxBg.Source =
                            new BitmapImage(new Uri(@"/SpiroConnectPcSoftware;component/Incentives/Dandelion/dandelion022.jpg", UriKind.Relative));
                        break;

                    case 22:
                        pictureBoxBg.Source =
                            new BitmapImage(new Uri(@"/SpiroConnectPcSoftware;component/Incentives/Dandelion/dandelion023.jpg", UriKind.Relative));
                        break;

                    case 23:
                        pictureBoxBg.Source =
                            new BitmapImage(new Uri(@"/SpiroConnectPcSoftware;component/Incentives/Dandelion/dandelion024.jpg", UriKind.Relative));
                        break;

                    case 24:
                        pictureBoxBg.Source =
                            new BitmapImage(new Uri(@"/SpiroConnectPcSoftware;component/Incentives/Dandelion/dandelion025.jpg", UriKind.Relative));
                        break;

                    case 25:
                        pictureBoxBg.Source =
                            new BitmapImage(new Uri(@"/SpiroConnectPcSoftware;component/Incentives/Dandelion/dandelion026.jpg", UriKind.Relative));
                        break;

                    case 26:
                        pictureBoxBg.Source =
                            new BitmapImage(new Uri(@"/SpiroConnectPcSoftware;component/Incentives/Dandelion/dandelion027.jpg", UriKind.Relative));
                        break;

                    case 27:
                        pictureBoxBg.Source =
                            new BitmapImage(new Uri(@"/SpiroConnectPcSoftware;component/Incentives/Dandelion/dandelion028.jpg", UriKind.Relative));
                        break;

                    case 28:
                        pictureBoxBg.Source =
                            new BitmapImage(new Uri(@"/SpiroConnectPcSoftware;component/Incentives/Dandelion/dandelion029.jpg", UriKind.Relative));
                        break;

                    case 29:
                        pictureBoxBg.Source =
                            new BitmapImage(new Uri(@"/SpiroConnectPcSoftware;component/Incentives/Dandelion/dandelion030.jpg", UriKind.Relative));
                        break;

                    case 30:
                        pictureBoxBg.Source =
                            new BitmapImage(new Uri(@"/SpiroConnectPcSoftware;component/Incentives/Dandelion/dandelion031.jpg", UriKind.Relative));
                        break;

                    case 31:
                        pictureBoxBg.Source =
                            new BitmapImage(new Uri(@"/SpiroConnectPcSoftware;component/Incentives/Dandelion/dandelion032.jpg", UriKind.Relative));
                        break;

                    case 32:
                        pictureBoxBg.Source =
                            new BitmapImage(new Uri(@"/SpiroConnectPcSoftware;component/Incentives/Dandelion/dandelion033.jpg", UriKind.Relative));
                        break;

                    case 33:
                        pictureBoxBg.Source =
                            new BitmapImage(new Uri(@"/SpiroConnectPcSoftware;component/Incentives/Dandelion/dandelion034.jpg", UriKind.Relative));
                        break;

                    case 34:
                        pictureBoxBg.Source =
                            new BitmapImage(new Uri(@"/SpiroConnectPcSoftware;component/Incentives/Dandelion/dandelion035.jpg", UriKind.Relative));
                        break;

                    case 35:
                        pictureBoxBg.Source =
                            new BitmapImage(new Uri(@"/SpiroConnectPcSoftware;component/Incentives/Dandelion/dandelion036.jpg", UriKind.Relative));
                        break;

                    case 36:
                        pictureBoxBg.Source =
                            new BitmapImage(new Uri(@"/SpiroConnectPcSoftware;component/Incentives/Dandelion/dandelion037.jpg", UriKind.Relative));
                        break;

                    case 37:
                        pictureBoxBg.Source =
                            new BitmapImage(new Uri(@"/SpiroConnectPcSoftware;component/Incentives/Dandelion/dandelion038.jpg", UriKind.Relative));
                        break;

                    case 38:
                        pictureBoxBg.Source =
                            new BitmapImage(new Uri(@"/SpiroConnectPcSoftware;component/Incentives/Dandelion/dandelion039.jpg", UriKind.Relative));
                        break;

                    case 39:
                        pictureBoxBg.Source =
                            new BitmapImage(new Uri(@"/SpiroConnectPcSoftware;component/Incentives/Dandelion/dandelion040.jpg", UriKind.Relative));
                        break;

                    case 40:
                        pictureBoxBg.Source =
                            new BitmapImage(new Uri(@"/SpiroConnectPcSoftware;component/Incentives/Dandelion/dandelion041.jpg", UriKind.Relative));
                        break;

                    case 41:
                        pictureBoxBg.Source =
                            new BitmapImage(new Uri(@"/SpiroConnectPcSoftware;component/Incentives/Dandelion/dandelion042.jpg", UriKind.Relative));
                        break;

                    case 42:
                        pictureBoxBg.Source =
                            new BitmapImage(new Uri(@"/SpiroConnectPcSoftware;component/Incentives/Dandelion/dandelion043.jpg", UriKind.Relative));
                        break;

                    case 43:
                        pictureBoxBg.Source =
                            new BitmapImage(new Uri(@"/SpiroConnectPcSoftware;component/Incentives/Dandelion/dandelion044.jpg", UriKind.Relative));
                        break;

                    case 44:
                        pictureBoxBg.Source =
                            new BitmapImage(new Uri(@"/SpiroConnectPcSoftware;component/Incentives/Dandelion/dandelion045.jpg", UriKind.Relative));
                        break;

                    case 45:
                        pictureBoxBg.Source =
                            new BitmapImage(new Uri(@"/SpiroConnectPcSoftware;component/Incentives/Dandelion/dandelion046.jpg", UriKind.Relative));
                        break;

                    case 46:
                        pictureBoxBg.Source =
                            new BitmapImage(new Uri(@"/SpiroConnectPcSoftware;component/Incentives/Dandelion/dandelion047.jpg", UriKind.Relative));
                        break;

                    case 47:
                        pictureBoxBg.Source =
                            new BitmapImage(new Uri(@"/SpiroConnectPcSoftware;component/Incentives/Dandelion/dandelion048.jpg", UriKind.Relative));
                        break;

                    case 48:
                        pictureBoxBg.Source =
                            new BitmapImage(new Uri(@"/SpiroConnectPcSoftware;component/Incentives/Dandelion/dandelion049.jpg", UriKind.Relative));
                        break;

                    case 49:
                        pictureBoxBg.Source =
                            new BitmapImage(new Uri(@"/SpiroConnectPcSoftware;component/Incentives/Dandelion/dandelion050.jpg", UriKind.Relative));
                        break;

                    // 50 shows frame 050 again, the same as 49, so from here on the frame number
                    // falls behind the percentage.
                    case 50:
                        pictureBoxBg.Source =
                            new BitmapImage(new Uri(@"/SpiroConnectPcSoftware;component/Incentives/Dandelion/dandelion050.jpg", UriKind.Relative));
                        break;

                    // From 51 to 55 the frame number equals the percentage, then 56 repeats frame
                    // 055.
                    case 51:
                        pictureBoxBg.Source =
                            new BitmapImage(new Uri(@"/SpiroConnectPcSoftware;component/Incentives/Dandelion/dandelion051.jpg", UriKind.Relative));
                        break;

                    case 52:
                        pictureBoxBg.Source =
                            new BitmapImage(new Uri(@"/SpiroConnectPcSoftware;component/Incentives/Dandelion/dandelion052.jpg", UriKind.Relative));
                        break;

                    case 53:
                        pictureBoxBg.Source =
                            new BitmapImage(new Uri(@"/SpiroConnectPcSoftware;component/Incentives/Dandelion/dandelion053.jpg", UriKind.Relative));
                        break;

                    case 54:
                        pictureBoxBg.Source =
                            new BitmapImage(new Uri(@"/SpiroConnectPcSoftware;component/Incentives/Dandelion/dandelion054.jpg", UriKind.Relative));
                        break;

                    case 55:
                        pictureBoxBg.Source =
                            new BitmapImage(new Uri(@"/SpiroConnectPcSoftware;component/Incentives/Dandelion/dandelion055.jpg", UriKind.Relative));
                        break;

                    case 56:
                        pictureBoxBg.Source =
                            new BitmapImage(new Uri(@"/SpiroConnectPcSoftware;component/Incentives/Dandelion/dandelion055.jpg", UriKind.Relative));
                        break;

                    // From 57 onward frames advance more slowly: 57 and 58 both show frame 056, 59
                    // shows 057, and 60 and 61 show 058.
                    case 57:
                        pictureBoxBg.Source =
                            new BitmapImage(new Uri(@"/SpiroConnectPcSoftware;component/Incentives/Dandelion/dandelion056.jpg", UriKind.Relative));
                        break;

                    case 58:
                        pictureBoxBg.Source =
                            new BitmapImage(new Uri(@"/SpiroConnectPcSoftware;component/Incentives/Dandelion/dandelion056.jpg", UriKind.Relative));
                        break;

                    case 59:
                        pictureBoxBg.Source =
                            new BitmapImage(new Uri(@"/SpiroConnectPcSoftware;component/Incentives/Dandelion/dandelion057.jpg", UriKind.Relative));
                        break;

                    case 60:
                        pictureBoxBg.Source =
                            new BitmapImage(new Uri(@"/SpiroConnectPcSoftware;component/Incentives/Dandelion/dandelion058.jpg", UriKind.Relative));
                        break;

                    case 61:
                        pictureBoxBg.Source =
                            new BitmapImage(new Uri(@"/SpiroConnectPcSoftware;component/Incentives/Dandelion/dandelion058.jpg", UriKind.Relative));
                        break;

                    case 62:
                        pictureBoxBg.Source =
                            new BitmapImage(new Uri(@"/SpiroConnectPcSoftware;component/Incentives/Dandelion/dandelion059.jpg", UriKind.Relative));
                        break;

                    case 63:
                        pictureBoxBg.Source =
                            new BitmapImage(new Uri(@"/SpiroConnectPcSoftware;component/Incentives/Dandelion/dandelion060.jpg", UriKind.Relative));
                        break;

                    case 64:
                        pictureBoxBg.Source =
                            new BitmapImage(new Uri(@"/SpiroConnectPcSoftware;component/Incentives/Dandelion/dandelion061.jpg", UriKind.Relative));
                        break;

                    case 65:
                        pictureBoxBg.Source =
                            new BitmapImage(new Uri(@"/SpiroConnectPcSoftware;component/Incentives/Dandelion/dandelion061.jpg", UriKind.Relative));
                        break;

                    case 66:
                        pictureBoxBg.Source =
                            new BitmapImage(new Uri(@"/SpiroConnectPcSoftware;component/Incentives/Dandelion/dandelion062.jpg", UriKind.Relative));
                        break;

                    case 67:
                        pictureBoxBg.Source =
                            new BitmapImage(new Uri(@"/SpiroConnectPcSoftware;component/Incentives/Dandelion/dandelion062.jpg", UriKind.Relative));
                        break;

                    case 68:
                        pictureBoxBg.Source =
                            new BitmapImage(new Uri(@"/SpiroConnectPcSoftware;component/Incentives/Dandelion/dandelion062.jpg", UriKind.Relative));
                        break;

                    // 69 to 71 share frame 063 and 72 to 74 share frame 064, so each frame now
                    // covers three percentages.
                    case 69:
                        pictureBoxBg.Source =
                            new BitmapImage(new Uri(@"/SpiroConnectPcSoftware;component/Incentives/Dandelion/dandelion063.jpg", UriKind.Relative));
                        break;

                    case 70:
                        pictureBoxBg.Source =
                            new BitmapImage(new Uri(@"/SpiroConnectPcSoftware;component/Incentives/Dandelion/dandelion063.jpg", UriKind.Relative));
                        break;

                    case 71:
                        pictureBoxBg.Source =
                            new BitmapImage(new Uri(@"/SpiroConnectPcSoftware;component/Incentives/Dandelion/dandelion063.jpg", UriKind.Relative));
                        break;

                    case 72:
                        pictureBoxBg.Source =
                            new BitmapImage(new Uri(@"/SpiroConnectPcSoftware;component/Incentives/Dandelion/dandelion064.jpg", UriKind.Relative));
                        break;

                    case 73:
                        pictureBoxBg.Source =
                            new BitmapImage(new Uri(@"/SpiroConnectPcSoftware;component/Incentives/Dandelion/dandelion064.jpg", UriKind.Relative));
                        break;

                    case 74:
                        pictureBoxBg.Source =
                            new BitmapImage(new Uri(@"/SpiroConnectPcSoftware;component/Incentives/Dandelion/dandelion064.jpg", UriKind.Relative));
                        break;

                    case 75:
                        pictureBoxBg.Source =
                            new BitmapImage(new Uri(@"/SpiroConnectPcSoftware;component/Incentives/Dandelion/dandelion065.jpg", UriKind.Relative));
                        break;

                    case 76:
                        pictureBoxBg.Source =
                            new BitmapImage(new Uri(@"/SpiroConnectPcSoftware;component/Incentives/Dandelion/dandelion065.jpg", UriKind.Relative));
                        break;

                    case 77:
                        pictureBoxBg.Source =
                            new BitmapImage(new Uri(@"/SpiroConnectPcSoftware;component/Incentives/Dandelion/dandelion065.jpg", UriKind.Relative));
                        break;

                    // 78 to 81 share frame 066, four percentages for one frame.
                    case 78:
                        pictureBoxBg.Source =
                            new BitmapImage(new Uri(@"/SpiroConnectPcSoftware;component/Incentives/Dandelion/dandelion066.jpg", UriKind.Relative));
                        break;

                    case 79:
                        pictureBoxBg.Source =
                            new BitmapImage(new Uri(@"/SpiroConnectPcSoftware;component/Incentives/Dandelion/dandelion066.jpg", UriKind.Relative));
                        break;

                    case 80:
                        pictureBoxBg.Source =
                            new BitmapImage(new Uri(@"/SpiroConnectPcSoftware;component/Incentives/Dandelion/dandelion066.jpg", UriKind.Relative));
                        break;

                    case 81:
                        pictureBoxBg.Source =
                            new BitmapImage(new Uri(@"/SpiroConnectPcSoftware;component/Incentives/Dandelion/dandelion066.jpg", UriKind.Relative));
                        break;

                    case 82:
                        pictureBoxBg.Source =
                            new BitmapImage(new Uri(@"/SpiroConnectPcSoftware;component/Incentives/Dandelion/dandelion067.jpg", UriKind.Relative));
                        break;

                    case 83:
                        pictureBoxBg.Source =
                            new BitmapImage(new Uri(@"/SpiroConnectPcSoftware;component/Incentives/Dandelion/dandelion067.jpg", UriKind.Relative));
                        break;

                    case 84:
                        pictureBoxBg.Source =
                            new BitmapImage(new Uri(@"/SpiroConnectPcSoftware;component/Incentives/Dandelion/dandelion067.jpg", UriKind.Relative));
                        break;

                    // 85 to 89 share frame 068, the widest group, five percentages for one frame.
                    case 85:
                        pictureBoxBg.Source =
                            new BitmapImage(new Uri(@"/SpiroConnectPcSoftware;component/Incentives/Dandelion/dandelion068.jpg", UriKind.Relative));
                        break;

                    case 86:
                        pictureBoxBg.Source =
                            new BitmapImage(new Uri(@"/SpiroConnectPcSoftware;component/Incentives/Dandelion/dandelion068.jpg", UriKind.Relative));
                        break;

                    case 87:
                        pictureBoxBg.Source =
                            new BitmapImage(new Uri(@"/SpiroConnectPcSoftware;component/Incentives/Dandelion/dandelion068.jpg", UriKind.Relative));
                        break;

                    case 88:
                        pictureBoxBg.Source =
                            new BitmapImage(new Uri(@"/SpiroConnectPcSoftware;component/Incentives/Dandelion/dandelion068.jpg", UriKind.Relative));
                        break;

                    case 89:
                        pictureBoxBg.Source =
                            new BitmapImage(new Uri(@"/SpiroConnectPcSoftware;component/Incentives/Dandelion/dandelion068.jpg", UriKind.Relative));
                        break;

                    // 90 to 92 share frame 069, and 93 and 94 share frame 070.
                    case 90:
                        pictureBoxBg.Source =
                            new BitmapImage(new Uri(@"/SpiroConnectPcSoftware;component/Incentives/Dandelion/dandelion069.jpg", UriKind.Relative));
                        break;

                    case 91:
                        pictureBoxBg.Source =
                            new BitmapImage(new Uri(@"/SpiroConnectPcSoftware;component/Incentives/Dandelion/dandelion069.jpg", UriKind.Relative));
                        break;

                    case 92:
                        pictureBoxBg.Source =
                            new BitmapImage(new Uri(@"/SpiroConnectPcSoftware;component/Incentives/Dandelion/dandelion069.jpg", UriKind.Relative));
                        break;

                    case 93:
                        pictureBoxBg.Source =
                            new BitmapImage(new Uri(@"/SpiroConnectPcSoftware;component/Incentives/Dandelion/dandelion070.jpg", UriKind.Relative));
                        break;

                    case 94:
                        pictureBoxBg.Source =
                            new BitmapImage(new Uri(@"/SpiroConnectPcSoftware;component/Incentives/Dandelion/dandelion070.jpg", UriKind.Relative));
                        break;

                    // 95 and 96 share frame 071, and 97 and 98 share frame 072.
                    case 95:
                        pictureBoxBg.Source =
                            new BitmapImage(new Uri(@"/SpiroConnectPcSoftware;component/Incentives/Dandelion/dandelion071.jpg", UriKind.Relative));
                        break;

                    case 96:
                        pictureBoxBg.Source =
                            new BitmapImage(new Uri(@"/SpiroConnectPcSoftware;component/Incentives/Dandelion/dandelion071.jpg", UriKind.Relative));
                        break;

                    case 97:
                        pictureBoxBg.Source =
                            new BitmapImage(new Uri(@"/SpiroConnectPcSoftware;component/Incentives/Dandelion/dandelion072.jpg", UriKind.Relative));
                        break;

                    case 98:
                        pictureBoxBg.Source =
                            new BitmapImage(new Uri(@"/SpiroConnectPcSoftware;component/Incentives/Dandelion/dandelion072.jpg", UriKind.Relative));
                        break;

                    // 99 shows frame 073, the last progress frame. The closing sequence takes over
                    // from frame 074 once the capped percentage reaches 100.
                    case 99:
                        pictureBoxBg.Source =
                            new BitmapImage(new Uri(@"/SpiroConnectPcSoftware;component/Incentives/Dandelion/dandelion073.jpg", UriKind.Relative));
                        break;
                }

                // Returning keeps a progress tick out of the closing-sequence code below, which
                // would otherwise latch lastPercentage at 100.
                return;
            }

            // Setting 100 latches the closing branch. Later ticks skip the progress branch even if
            // the reading falls below 100, as long as it is not 0, and only ResetAnimation sets
            // the value back to -1.
            lastPercentage = 100;
            // Plays the closing sequence by tick count, not by volume. Each tick handles one value
            // of fieldRef and increments it.
            switch (fieldRef)
            {
                // First closing tick shows frame 074.
                case 0:
                    pictureBoxBg.Source =
                        new BitmapImage(new Uri(@"/SpiroConnectPcSoftware;component/Incentives/Dandelion/dandelion074.jpg", UriKind.Relative));
                    fieldRef++;
                    break;

                // Counts 1 to 10 only advance the counter. Frame 074 therefore stays up for 11
                // ticks in all, about 550 ms at the 50 ms interval.
                case 1:
                case 2:
                case 3:
                case 4:
                case 5:
                case 6:
                case 7:
                case 8:
                case 9:
                case 10:
                    fieldRef++;
                    break;

                // From count 11 one new frame is shown per tick: 11 shows 075, 12 shows 076, and
                // so on.
                case 11:
                    pictureBoxBg.Source =
                        new BitmapImage(new Uri(@"/SpiroConnectPcSoftware;component/Incentives/Dandelion/dandelion075.jpg", UriKind.Relative));
                    fieldRef++;
                    break;

                case 12:
                    pictureBoxBg.Source =
                        new BitmapImage(new Uri(@"/SpiroConnectPcSoftware;component/Incentives/Dandelion/dandelion076.jpg", UriKind.Relative));
                    fieldRef++;
                    break;

                case 13:
                    pictureBoxBg.Source =
                        new BitmapImage(new Uri(@"/SpiroConnectPcSoftware;component/Incentives/Dandelion/dandelion077.jpg", UriKind.Relative));
                    fieldRef++;
                    break;

                case 14:
                    pictureBoxBg.Source =
                        new BitmapImage(new Uri(@"/SpiroConnectPcSoftware;component/Incentives/Dandelion/dandelion078.jpg", UriKind.Relative));
                    fieldRef++;
                    break;

                case 15:
                    pictureBoxBg.Source =
                        new BitmapImage(new Uri(@"/SpiroConnectPcSoftware;component/Incentives/Dandelion/dandelion079.jpg", UriKind.Relative));
                    fieldRef++;
                    break;

                case 16:
                    pictureBoxBg.Source =
                        new BitmapImage(new Uri(@"/SpiroConnectPcSoftware;component/Incentives/Dandelion/dandelion080.jpg", UriKind.Relative));
                    fieldRef++;
                    break;

                case 17:
                    pictureBoxBg.Source =
                        new BitmapImage(new Uri(@"/SpiroConnectPcSoftware;component/Incentives/Dandelion/dandelion081.jpg", UriKind.Relative));
                    fieldRef++;
                    break;

                case 18:
                    pictureBoxBg.Source =
                        new BitmapImage(new Uri(@"/SpiroConnectPcSoftware;component/Incentives/Dandelion/dandelion082.jpg", UriKind.Relative));
                    fieldRef++;
                    break;

                case 19:
                    pictureBoxBg.Source =
                        new BitmapImage(new Uri(@"/SpiroConnectPcSoftware;component/Incentives/Dandelion/dandelion083.jpg", UriKind.Relative));
                    fieldRef++;
                    break;

                case 20:
                    pictureBoxBg.Source =
                        new BitmapImage(new Uri(@"/SpiroConnectPcSoftware;component/Incentives/Dandelion/dandelion084.jpg", UriKind.Relative));
                    fieldRef++;
                    break;

                case 21:
                    pictureBoxBg.Source =
                        new BitmapImage(new Uri(@"/SpiroConnectPcSoftware;component/Incentives/Dandelion/dandelion085.jpg", UriKind.Relative));
                    fieldRef++;
                    break;

                case 22:
                    pictureBoxBg.Source =
                        new BitmapImage(new Uri(@"/SpiroConnectPcSoftware;component/Incentives/Dandelion/dandelion086.jpg", UriKind.Relative));
                    fieldRef++;
                    break;

                // Count 23 shows frame 087 and leaves fieldRef at 24. No case matches 24 or
                // higher, so later ticks change nothing and frame 087 stays on screen.
                case 23:
                    pictureBoxBg.Source =
                        new BitmapImage(new Uri(@"/SpiroConnectPcSoftware;component/Incentives/Dandelion/dandelion087.jpg", UriKind.Relative));
                    fieldRef++;
                    break;
            }
        }

        /// <summary>
        /// Returns the animation to its starting state. It shows the first frame and zeroes the
        /// percentage, the peak and the negative-volume offset. lastPercentage goes back to -1,
        /// which reopens the progress branch even after the closing sequence has latched. fieldRef
        /// and toggler are not touched here; the next tick reads a zero percentage and rewinds
        /// fieldRef in the idle branch.
        /// </summary>
        public void ResetAnimation()
        {
            pictureBoxBg.Source =
                new BitmapImage(new Uri(@"/SpiroConnectPcSoftware;component/Incentives/Dandelion/dandelion000.jpg", UriKind.Relative));
            _percent = 0;
            _maxPercent = 0;
            _volumeShift = 0;
            lastPercentage = -1;
        }

        /// <summary>
        /// Only stores the divisor. _percent is not recalculated until the next SetVolume call.
        /// </summary>
        public void SetTargetVolume(double volume)
        {
            _targetVolume = volume;
        }

        /// <summary>
        /// Converts a volume reading into a percentage of the target for the timer to draw. A
        /// negative reading widens _volumeShift to its magnitude, and that shift is added to every
        /// reading before dividing. For example, with a target of 3.0: a reading of -0.2 sets the
        /// shift to 0.2 and gives (-0.2 + 0.2) / 3.0 * 100 = 0; a later reading of 1.5 gives (1.5 +
        /// 0.2) / 3.0 * 100 = 56.67, which the tick truncates to 56.
        /// </summary>
        public void SetVolume(double volume)
        {
            if (volume < 0)
            {
                var absVolume = Math.Abs(volume);

                // The shift only grows: a later reading of -0.1 leaves a shift of 0.2 in place
                // until ResetAnimation clears it.
                if (absVolume > _volumeShift)
                {
                    _volumeShift = absVolume;
                }
            }
            
            // The division is in double arithmetic. There is no range check here; the tick handler
            // caps at 100 and the forward-only check rejects negative percentages.
            _percent = ((volume + _volumeShift) / _targetVolume) * 100;

            // Keeps the highest percentage since the last reset; readings that fall back leave it
            // unchanged.
            if (_percent > _maxPercent)
            {
                _maxPercent = _percent;
            }
        }
        
        
        /// <summary>
        /// Stops the frame timer when the Unloaded event runs, so ticks cease. The timer and the
        /// static frame state are kept, so a later Loaded resumes from the same point. If no view
        /// model has been assigned yet, timerFace is still null, and the empty catch absorbs the
        /// resulting exception.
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
        /// Restarts the existing timer when the Loaded event runs. The timer is not recreated here,
        /// so the frame state held in the static fields carries over. While timerFace is still
        /// null, the empty catch absorbs the exception and the timer is started later by
        /// OnDataContextChanged.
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
