/*
 * Animates a GIF on an Image control as a blow incentive. Setting the attached AnimatedSource
 * starts a looping pre-blow range of frames once the control is loaded. SetVolume then maps each
 * reading onto one frame between the pre-blow end and the blow-complete start, and reaching the
 * target volume switches to a looping blow-complete range. Frames are decoded from the source,
 * composed by offset and disposal method, and played as discrete key frames on Image.Source.
 * Volume state lives in static fields shared by every Image, so SetTargetVolume must come before
 * SetVolume, and Reset clears that state.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Media.Animation;

// ReSharper disable once CheckNamespace
namespace SpiroConnectPcSoftware.Views.LiveTesting
{
    public static class ImageBehavior
    {
        /// <summary>
        /// Once SetVolume sets this, later readings are ignored until Reset or InitAnimationOrImage
        /// clears it.
        /// </summary>
        private static bool _blowcomplete;
        /// <summary>
        /// A reading at or above this completes the blow. After Reset it is 0, so any non-negative
        /// reading completes until SetTargetVolume is called again.
        /// </summary>
        private static double _targetVolume;
        /// <summary>
        /// Largest magnitude of any negative reading since Reset. It is added to every reading so
        /// that the scale starts from the lowest value seen.
        /// </summary>
        private static double _volumeShift;

        /// <summary>
        /// BuildAnimation treats end indices as exclusive, so the pre-blow loop plays frames 0 to
        /// 20 and the completion loop plays frames 59 to 62.
        /// </summary>
        public static int PreBlowAnimationStartFrameIndex = 0;
        public static int PreBlowAnimationEndFrameIndex = 21;
        public static int BlowCompleteAnimationStartFrameIndex = 59;
        public static int BlowCompleteAnimationEndFrameIndex = 63;

        /// <summary>
        /// Runs the action at once if the element is loaded, otherwise on the next Loaded event.
        /// The handler removes itself, so the action runs only once.
        /// </summary>
        public static void DoWhenLoaded<T>(this T element, Action<T> action) where T : FrameworkElement
        {
            if (element.IsLoaded)
            {
                action(element);
                return;
            }

            RoutedEventHandler handler = null;
            handler = new RoutedEventHandler(delegate
            {
                element.Loaded -= handler;
                action(element);
            });
            element.Loaded += handler;
        }

        /// <summary>
        /// Timing and placement of one GIF frame. Rect is the frame's area within the full image.
        /// </summary>
        class FrameInfo
        {
            public TimeSpan Delay { get; set; }
            public FrameDisposalMethod DisposalMethod { get; set; }
            public double Width { get; set; }
            public double Height { get; set; }
            public double Left { get; set; }
            public double Top { get; set; }

            public Rect Rect => new Rect(Left, Top, Width, Height);
        }

        /// <summary>
        /// GetFrameInfo casts the raw Disposal byte straight to this type, so values above 3 pass
        /// through without a name.
        /// </summary>
        enum FrameDisposalMethod
        {
            Replace = 0,
            Combine = 1,
            RestoreBackground = 2,
            RestorePrevious = 3,
        }

        #region Dependency Properties

        /// <summary>
        /// Holds the GIF whose frames are decoded. Image.Source receives the composed frames
        /// instead.
        /// </summary>
        public static readonly DependencyProperty AnimatedSourceProperty =
            DependencyProperty.RegisterAttached("AnimatedSource",
                typeof(ImageSource), typeof(ImageBehavior), new UIPropertyMetadata(null, AnimatedSourceChanged));

        [AttachedPropertyBrowsableForType(typeof(Image))]
        public static ImageSource GetAnimatedSource(Image obj)
        {
            return (ImageSource)obj.GetValue(AnimatedSourceProperty);
        }

        public static void SetAnimatedSource(Image obj, ImageSource value)
        {
            obj.SetValue(AnimatedSourceProperty, value);
        }

        private static void AnimatedSourceChanged(DependencyObject o, DependencyPropertyChangedEventArgs e)
        {
            if (o is not Image imageControl)
            {
                return;
            }

            var oldValue = e.OldValue as ImageSource;
            var newValue = e.NewValue as ImageSource;
            if (oldValue != null)
            {
                // Removing the old animation stops its frames from overriding the new source.
                imageControl.BeginAnimation(Image.SourceProperty, null);
            }
            if (newValue != null)
            {
                // The animation starts only once the control is loaded.
                imageControl.DoWhenLoaded(InitAnimationOrImage);
            }
        }


        #endregion

        /// <summary>
        /// The Image argument is not used; one target is shared by all controls.
        /// </summary>
        public static void SetTargetVolume(Image incentiveAnim, double value)
        {
            _targetVolume = value;
        }

        public static void Reset()
        {
            _blowcomplete = false;
            _volumeShift = 0;
            _targetVolume = 0;
        }

        /// <summary>
        /// Maps a reading to a frame. For example, with a target of 2.0, a shift of 0.2 from an
        /// earlier reading of -0.2, and a reading of 0.8: (0.8 + 0.2) / 2.0 * 100 gives 50. Then
        /// (59 - 21) * 50 / 100 + 21 gives frame 40.
        /// </summary>
        public static void SetVolume(Image imageControl, double volume)
        {
            if (_blowcomplete)
            {
                return;
            }

            // count volume from 0 to 100%
            if (volume < 0)
            {
                var volumeShift = Math.Abs(volume);
                if (volumeShift > _volumeShift)
                {
                    _volumeShift = volumeShift;
                }
            }

            // Reaching the target switches to the blow-complete loop just once, because the flag
            // blocks any further calls.
            if (volume >= _targetVolume)
            {
                _blowcomplete = true;
                StartBlowCompleteAnimation(imageControl);
            }
            else
            {
                var newVolume = ((volume + _volumeShift) / _targetVolume) * 100;
                // Clamping keeps the frame from falling below the pre-blow end.
                if (newVolume <= 0)
                {
                    newVolume = 0;
                }

                var image = GetAnimatedSource(imageControl) as BitmapSource;
                if (image != null)
                {
                    if (GetDecoder(image) is GifBitmapDecoder decoder)
                    {
                        if (decoder.Frames.Count > 1)
                        {
                            var pos = (int)(((BlowCompleteAnimationStartFrameIndex - PreBlowAnimationEndFrameIndex) * newVolume / 100) + PreBlowAnimationEndFrameIndex);

                            // A range of one frame makes the looping animation hold that single
                            // frame.
                            BuildAnimation(imageControl, decoder, image, pos, pos + 1);
                        }
                    }
                }
                // This sets the base value of Source. While the animation runs, its animated value
                // is what is displayed.
                imageControl.Source = image;
            }
        }

        /// <summary>
        /// Shows one fixed frame by index, using the same single-frame animation as SetVolume.
        /// Sources that are not multi-frame GIFs are shown as they are.
        /// </summary>
        public static void SetFrame(Image imageControl, int frameIndex)
        {
            var image = GetAnimatedSource(imageControl) as BitmapSource;
            if (image != null)
            {
                if (GetDecoder(image) is GifBitmapDecoder decoder)
                {
                    if (decoder.Frames.Count > 1)
                    {
                        BuildAnimation(imageControl, decoder, image, frameIndex, frameIndex + 1);
                    }
                }
            }
            imageControl.Source = image;
        }

        /// <summary>
        /// Builds a looping key-frame animation of composed frames from start up to the exclusive
        /// end. It applies it to Image.Source, replacing any earlier animation on that property.
        /// </summary>
        private static void BuildAnimation(Image imageControl, GifBitmapDecoder decoder, BitmapSource source, int startFrameIndex, int endFrameIndex)
        {
            var animation = new ObjectAnimationUsingKeyFrames();

            var totalDuration = TimeSpan.Zero;
            BitmapSource prevFrame = null;
            FrameInfo prevInfo = null;

            // Start is clamped to the last frame and the exclusive end to the frame count. If start
            // is then not below end, no key frames are added and frame 0 is shown.
            if (startFrameIndex >= decoder.Frames.Count)
            {
                startFrameIndex = decoder.Frames.Count - 1;
            }

            if (endFrameIndex > decoder.Frames.Count)
            {
                endFrameIndex = decoder.Frames.Count;
            }

            for (var i = startFrameIndex; i < endFrameIndex; i++)
            {
                prevInfo = AddFrame(decoder, source, i, prevInfo, animation, ref prevFrame, ref totalDuration);
            }

            animation.Duration = totalDuration;
            // The animation lasts as long as the sum of the frame delays and then starts over.
            animation.RepeatBehavior = RepeatBehavior.Forever;
            if (animation.KeyFrames.Count > 0)
            {
                // Source starts on the first composed frame, or on decoder frame 0 when no key
                // frames were added.
                imageControl.Source = (BitmapSource) animation.KeyFrames[0].Value;
            }
            else
            {
                imageControl.Source = (BitmapSource) decoder.Frames[0];
            }
            imageControl.BeginAnimation(Image.SourceProperty, animation);
        }

        /// <summary>
        /// Composes frame i against the frame composed before it and places it at the running total
        /// time. The total then advances by the frame's delay. The returned info lets the next
        /// frame read this frame's disposal method.
        /// </summary>
        private static FrameInfo AddFrame(GifBitmapDecoder decoder, BitmapSource source, int i, FrameInfo prevInfo, ObjectAnimationUsingKeyFrames animation, ref BitmapSource prevFrame, ref TimeSpan totalDuration)
        {
            var curFrame = decoder.Frames[i];

            var info = GetFrameInfo(curFrame);
            var image = MakeFrame(source, curFrame, info, prevFrame, prevInfo);
            var keyFrame = new DiscreteObjectKeyFrame(image, KeyTime.Paced);
            keyFrame.KeyTime = totalDuration;
            animation.KeyFrames.Add(keyFrame);

            totalDuration += info.Delay;
            prevFrame = image;

            return info;
        }

        /// <summary>
        /// Clears only the completion flag, leaving the target and shift as they are, then restarts
        /// the pre-blow loop.
        /// </summary>
        public static void InitAnimationOrImage(Image imageControl)
        {
            _blowcomplete = false;
            StartPreBlowAnimation(imageControl);
        }

        private static void StartPreBlowAnimation(Image imageControl)
        {
            var image = GetAnimatedSource(imageControl) as BitmapSource;
            if (image != null)
            {
                if (GetDecoder(image) is GifBitmapDecoder decoder)
                {
                    if (decoder.Frames.Count > 1)
                    {
                        BuildAnimation(imageControl, decoder, image, PreBlowAnimationStartFrameIndex, PreBlowAnimationEndFrameIndex);
                    }
                }
            }

            imageControl.Source = image;
        }

        /// <summary>
        /// Loops frames 59 to 62 once the target is reached.
        /// </summary>
        private static void StartBlowCompleteAnimation(Image imageControl)
        {
            var image = GetAnimatedSource(imageControl) as BitmapSource;
            if (image != null)
            {
                if (GetDecoder(image) is GifBitmapDecoder decoder)
                {
                    if (decoder.Frames.Count > 1)
                    {
                        BuildAnimation(imageControl, decoder, image, BlowCompleteAnimationStartFrameIndex, BlowCompleteAnimationEndFrameIndex);
                    }
                }
            }

            imageControl.Source = image;
        }


        /// <summary>
        /// A BitmapFrame carries its own decoder. A BitmapImage is decoded again, from its stream
        /// or from its URI, which is resolved against BaseUri when relative. Any other source gives
        /// null, and callers then show the source without animating it.
        /// </summary>
        private static BitmapDecoder GetDecoder(BitmapSource image)
        {
            BitmapDecoder decoder = null;
            if (image is BitmapFrame frame)
            {
                decoder = frame.Decoder;
            }
            if (decoder == null)
            {
                if (image is BitmapImage bmp)
                {
                    if (bmp.StreamSource != null)
                    {
                        // The stream is rewound because it was already read when the image first
                        // loaded.
                        bmp.StreamSource.Position = 0;
                        decoder = BitmapDecoder.Create(bmp.StreamSource, bmp.CreateOptions, bmp.CacheOption);
                    }
                    else if (bmp.UriSource != null)
                    {
                        var uri = bmp.UriSource;
                        if (bmp.BaseUri != null && !uri.IsAbsoluteUri)
                        {
                            uri = new Uri(bmp.BaseUri, uri);
                        }
                        decoder = BitmapDecoder.Create(uri, bmp.CreateOptions, bmp.CacheOption);
                    }
                }
            }

            return decoder;
        }

        /// <summary>
        /// Draws the previous composed frame underneath only when the previous frame's disposal is
        /// Combine. Otherwise the new frame is drawn alone on a transparent canvas the size of the
        /// full image, placed at its own offset.
        /// </summary>
        static BitmapSource MakeFrame(BitmapSource fullImage, BitmapSource rawFrame, FrameInfo frameInfo, BitmapSource previousFrame, FrameInfo previousFrameInfo)
        {
            var result = new DrawingVisual();
            using (var context = result.RenderOpen())
            {
                if (previousFrameInfo != null
                    && previousFrame != null
                    && previousFrameInfo.DisposalMethod == FrameDisposalMethod.Combine)
                {
                    context.DrawImage(previousFrame, new Rect(0, 0, fullImage.PixelWidth, fullImage.PixelHeight));
                }

                context.DrawImage(rawFrame, frameInfo.Rect);
            }

            // The composed frame uses the full image's pixel size and DPI, so each frame lines up
            // with the others.
            var frame = new RenderTargetBitmap(fullImage.PixelWidth, fullImage.PixelHeight, fullImage.DpiX, fullImage.DpiY, PixelFormats.Pbgra32);
            frame.Render(result);
            return frame;
        }

        /// <summary>
        /// Starts from defaults of 1000 ms, Combine, and the full frame at the origin. Each
        /// metadata field that is present then overrides its default.
        /// </summary>
        private static FrameInfo GetFrameInfo(BitmapFrame frame)
        {
            var info = new FrameInfo();
            info.Delay = TimeSpan.FromMilliseconds(1000);
            info.DisposalMethod = FrameDisposalMethod.Combine;
            info.Width = frame.PixelWidth;
            info.Height = frame.PixelHeight;
            info.Left = 0;
            info.Top = 0;

            try
            {
                if (frame.Metadata is BitmapMetadata metadata)
                {
                    var delay = metadata.GetQueryOrNull<ushort>("/grctlext/Delay");
                    if (delay != null)
                    {
                        // GIF delays are stored in hundredths of a second, so a stored 5 becomes
                        // 50 ms.
                        info.Delay = TimeSpan.FromMilliseconds(delay.Value * 10);
                    }
                    
                    var disposal = metadata.GetQueryOrNull<byte>("/grctlext/Disposal");
                    if (disposal != null)
                    {
                        info.DisposalMethod = (FrameDisposalMethod)disposal.Value;
                    }
                    
                    var width = metadata.GetQueryOrNull<ushort>("/imgdesc/Width");
                    if (width != null)
                    {
                        info.Width = width.Value;
                    }
                    
                    var height = metadata.GetQueryOrNull<ushort>("/imgdesc/Height");
                    if (height != null)
                    {
                        info.Height = height.Value;
                    }
                    
                    var left = metadata.GetQueryOrNull<ushort>("/imgdesc/Left");
                    if (left != null)
                    {
                        info.Left = left.Value;
                    }
                    
                    var top = metadata.GetQueryOrNull<ushort>("/imgdesc/Top");
                    if (top != null)
                    {
                        info.Top = top.Value;
                    }
                }
            }
            catch (NotSupportedException)
            {
            }

            return info;
        }
        
        /// <summary>
        /// Returns null when the query is absent or its value is null. Otherwise the value is
        /// unboxed, which requires it to be exactly of type T.
        /// </summary>
        static T? GetQueryOrNull<T>(this BitmapMetadata metadata, string query) where T : struct
        {
            if (metadata.ContainsQuery(query))
            {
                var res = metadata.GetQuery(query);
                if (res != null)
                    return (T)res;
            }
            return null;
        }
    }
}
