/*
 * Value converters that turn spirometry reproducibility results, stage numbers and heights into
 * display values for WPF bindings. The text converters share one pattern: each instance reads an
 * IResourceProvider from Application.Current.Properties when it is constructed and looks up
 * localized strings through it, so that provider must be stored before any text converter is
 * created. The colour, size and icon converters work without resources. Every converter is one-way
 * in practice: ConvertBack returns an empty string or throws NotSupportedException.
 */
namespace LorveTor.Wpf.Converters
{
    using LorveTor.Business.Spirometry.Reproducibility;
    using LorveTor.Common;
    using System;
    using System.Collections.Generic;
    using System.Drawing;
    using System.Globalization;
    using System.Windows;
    using System.Windows.Data;
    using System.Windows.Interop;
    using System.Windows.Media;
    using System.Windows.Media.Imaging;

    [ValueConversion(typeof(List<ReproducibilityCriteria.ReproducibilityMessage>), typeof(string))]
    public class ReproducibilityConverter : IValueConverter
    {
        /// <summary>
        /// Read once per converter instance at construction; if no entry is stored under that key,
        /// the cast of null leaves this field null.
        /// </summary>
        private IResourceProvider resourceProvider = ((IResourceProvider)Application.Current.Properties[ApplicationProperty.ResourceProvider]);

        public object Convert(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            // The as-cast yields null rather than throwing when the bound value is not this list
            // type.
            List<ReproducibilityCriteria.ReproducibilityMessage> messages = value as List<ReproducibilityCriteria.ReproducibilityMessage>;
            ReproducibilityCriteriaStringProvider provider = new ReproducibilityCriteriaStringProvider(this.resourceProvider);
            // A leading space is prepended to whatever message text the provider builds,
            // separating it from text placed before it.
            return " " + provider.GetMessages(messages);
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            return "";
        }
    }

    [ValueConversion(typeof(ReproducibilityCriteriaResultType), typeof(string))]
    public class ReproducibilityResultConverter : IValueConverter
    {
        private IResourceProvider resourceProvider = ((IResourceProvider)Application.Current.Properties[ApplicationProperty.ResourceProvider]);

        public object Convert(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {

            // Direct unboxing cast, so a null bound value throws here instead of producing a
            // default label.
            ReproducibilityCriteriaResultType c = (ReproducibilityCriteriaResultType)value;
            return new ReproducibilityCriteriaStringProvider(this.resourceProvider).GetResultType(c);
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            return "";
        }
    }

    [ValueConversion(typeof(ReproducibilityCriteriaResultType), typeof(string))]
    public class TypeConverter : IValueConverter
    {
        private IResourceProvider resourceProvider = ((IResourceProvider)Application.Current.Properties[ApplicationProperty.ResourceProvider]);

        public object Convert(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            ReproducibilityCriteriaResultType type = (ReproducibilityCriteriaResultType)value;
            // Only the three Relaxed values count as relaxed; every other value, CriteriaMet
            // included, is labelled forced.
            switch (type)
            {
                case ReproducibilityCriteriaResultType.CriteriaMetRelaxed:
                case ReproducibilityCriteriaResultType.CriteriaNotMetRelaxed:
                case ReproducibilityCriteriaResultType.IndeterminableRelaxed:
                    // A trailing space separates the label from the text placed after it; the
                    // forced branch below does the same.
                    return resourceProvider.GetString("TestTypeRelaxed") + " ";
                default:
                    return resourceProvider.GetString("TestTypeForced") + " ";
            }
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            return "";
        }
    }

    [ValueConversion(typeof(int), typeof(string))]
    public class StageConverter : IValueConverter
    {
        IResourceProvider resourceProvider = (IResourceProvider)Application.Current.Properties[ApplicationProperty.ResourceProvider];

        public object Convert(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            // Unboxing needs a boxed int; a null or a boxed double throws.
            int stage = (int)value;
            switch (stage)
            {
                // Example: stage 0 gives the Base string followed by a colon and a space.
                case 0: return resourceProvider.GetString("Base") + ": ";
                default:
                    if (stage > 0)
                    {
                        // Any positive stage is appended to the PostBd string: stage 2 gives that
                        // string, a space, then "2: ".
                        return resourceProvider.GetString("PostBd") + " " + stage + ": ";
                    }
                    // Negative stages get a fixed placeholder with no resource lookup and no
                    // trailing separator.
                    return "??";
            }
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            return "";
        }
    }


    [ValueConversion(typeof(ReproducibilityCriteriaResultType), typeof(System.Windows.Media.Brush))]
    public class ReproducibilityColorConverter : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            // Black is the fallback for any enum value not named in the three branches below; each
            // call creates a new brush.
            SolidColorBrush color = new SolidColorBrush(Colors.Black);

            ReproducibilityCriteriaResultType result = (ReproducibilityCriteriaResultType)value;

            if (result == ReproducibilityCriteriaResultType.CriteriaNotMet || result == ReproducibilityCriteriaResultType.CriteriaNotMetRelaxed)
            {
                // rejection
                color = new SolidColorBrush(Colors.Red);
            }
            else if (result == ReproducibilityCriteriaResultType.Indeterminable || result == ReproducibilityCriteriaResultType.IndeterminableRelaxed)
            {
                // reproducibility
                color = new SolidColorBrush(Colors.Orange);
 
            }
            else if (result == ReproducibilityCriteriaResultType.CriteriaMetRelaxed  || result == ReproducibilityCriteriaResultType.CriteriaMet)
            {
                // best effort
                color = new SolidColorBrush(Colors.Green);
            }
            return color;
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            return "";
        }
    }

    [ValueConversion(typeof(double), typeof(double))]
    public class SizeConverter : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {

            double height = (double)value;

            // The parameter is compared as an object, so it must be the string "101", "102" or
            // "103"; a boxed int 101 does not match and falls through to halving, and a null
            // parameter throws here.
            if (parameter.Equals("101")){
                // Example: a height of 338 gives 338 / 1.69 = 200.
                return height / 1.69;
            }
            else if(parameter.Equals("102")) {
                return height / 1.4;
            } else if (parameter.Equals("103"))
            {
                // Dividing by 0.7 enlarges rather than shrinks: 70 gives 100.
                return height / 0.7;
            }

            // Any other parameter string halves the height, e.g. 300 gives 150.
            return height / 2;

        }

        public object ConvertBack(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            throw new System.NotSupportedException("This will never be called as our Binding is OneWay");
        }
    }

    [ValueConversion(typeof(string), typeof(System.Windows.Media.Imaging.BitmapSource))]
    public class SystemIconToBitmapSourceConverter : IValueConverter
    {
        public object Convert(object value, Type type, object parameter, CultureInfo culture)
        {
            // The bound value is ignored; the parameter must name a public static property of
            // SystemIcons such as Warning, and an unknown name makes GetProperty return null, so
            // the GetValue call throws.
            var icon = (Icon)typeof(SystemIcons).GetProperty(parameter.ToString(), System.Reflection.BindingFlags.Static | System.Reflection.BindingFlags.Public).GetValue(null, null);
            // Int32Rect.Empty converts the whole icon, and the empty size options keep its native
            // size.
            return Imaging.CreateBitmapSourceFromHIcon(icon.Handle, Int32Rect.Empty, BitmapSizeOptions.FromEmptyOptions());
        }

        public object ConvertBack(object value, Type type, object parameter, CultureInfo culture)
        {
            throw new NotSupportedException();
        }
    }
}
