/*
 * A round clock control. A one-second timer keeps a time text current, and three arcs show the
 * span between StartDate and EndDate at three scales: hours of a day, days of a week, and weeks.
 * Changing either date dependency property copies the new value into a private field and calls
 * Data_Change. Data_Change splits the span, turns it into three angles and three text values, and
 * sets them through SetProperty so that PropertyChanged is raised. The brush and SVG properties
 * are plain dependency properties with no change callback.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Runtime.CompilerServices;
using Path=Microsoft.Expression.Shapes.Arc;

namespace Zalsaria.Controls
{

    /// <summary>
    /// Логика взаимодействия для CircleWatch.xaml
    /// </summary>
    public partial class CircleWatch : UserControl, INotifyPropertyChanged
    {
        public DateTime StartDate
        {
            get { return (DateTime)GetValue(StartDateProperty); }
            set { SetValue(StartDateProperty, value); }
        }
        public static readonly DependencyProperty StartDateProperty = DependencyProperty.Register(
            "StartDate", typeof(DateTime), typeof(CircleWatch),
            new PropertyMetadata(default(DateTime), (d, e) =>
            {
                CircleWatch _circleWatch = (CircleWatch)d;

                if ((DateTime)e.OldValue != (DateTime)e.NewValue)
                {
                    // Data_Change reads the private field, not the dependency property, so it
                    // always works from the latest copied values of both dates.
                    _circleWatch._startDate = (DateTime)e.NewValue;
                    _circleWatch.Data_Change();
                }

            }));

        public DateTime EndDate
        {
            get { return (DateTime)GetValue(EndDateProperty); }
            set { SetValue(EndDateProperty, value); }
        }
        public static readonly DependencyProperty EndDateProperty = DependencyProperty.Register(
            "EndDate", typeof(DateTime), typeof(CircleWatch),
            new PropertyMetadata(default(DateTime), (d, e) =>
            {
                CircleWatch _circleWatch = (CircleWatch)d;

                if ((DateTime)e.OldValue != (DateTime)e.NewValue)
                {
                    _circleWatch._endDate = (DateTime)e.NewValue;
                    _circleWatch.Data_Change();
                }

            }));
        public Brush backgoundLevel1
        {
            get { return (Brush)GetValue(backgoundLevel1Property); }
            set { SetValue(backgoundLevel1Property, value); }
        }
        /// <summary>
        /// The default brush in the metadata is one instance, shared by every CircleWatch that
        /// leaves this property unset.
        /// </summary>
        public static readonly DependencyProperty backgoundLevel1Property = DependencyProperty.Register(
            "backgoundLevel1", typeof(Brush), typeof(CircleWatch),
            new PropertyMetadata(new SolidColorBrush { Color = Colors.Black }));
        public Brush backgoundLevel2
        {
            get { return (Brush)GetValue(backgoundLevel2Property); }
            set { SetValue(backgoundLevel2Property, value); }
        }
        public static readonly DependencyProperty backgoundLevel2Property = DependencyProperty.Register(
            "backgoundLevel2", typeof(Brush), typeof(CircleWatch),
            new PropertyMetadata(new SolidColorBrush { Color = Colors.Black }));
        public Brush backgoundLevel3
        {
            get { return (Brush)GetValue(backgoundLevel3Property); }
            set { SetValue(backgoundLevel3Property, value); }
        }
        public static readonly DependencyProperty backgoundLevel3Property = DependencyProperty.Register(
            "backgoundLevel3", typeof(Brush), typeof(CircleWatch),
            new PropertyMetadata(new SolidColorBrush { Color = Colors.Black }));
        public Brush ArcBackgoundLevel1
        {
            get { return (Brush)GetValue(ArcBackgoundLevel1Property); }
            set { SetValue(ArcBackgoundLevel1Property, value); }
        }
        public static readonly DependencyProperty ArcBackgoundLevel1Property = DependencyProperty.Register(
            "ArcBackgoundLevel1", typeof(Brush), typeof(CircleWatch),
            new PropertyMetadata(new SolidColorBrush { Color = Colors.Gray })
            );
        public Brush ArcBackgoundLevel2
        {
            get { return (Brush)GetValue(ArcBackgoundLevel2Property); }
            set { SetValue(ArcBackgoundLevel2Property, value); }
        }
        public static readonly DependencyProperty ArcBackgoundLevel2Property = DependencyProperty.Register(
            "ArcBackgoundLevel2", typeof(Brush), typeof(CircleWatch),
            new PropertyMetadata(new SolidColorBrush { Color = Colors.Gray })
            );
        public Brush ArcBackgoundLevel3
        {
            get { return (Brush)GetValue(ArcBackgoundLevel3Property); }
            set { SetValue(ArcBackgoundLevel3Property, value); }
        }
        public static readonly DependencyProperty ArcBackgoundLevel3Property = DependencyProperty.Register(
            "ArcBackgoundLevel3", typeof(Brush), typeof(CircleWatch),
            new PropertyMetadata(new SolidColorBrush { Color = Colors.Gray })
            );
        public Uri SvgFilename
        {
            get { return (Uri)GetValue(SvgFilenameProperty); }
            set { SetValue(SvgFilenameProperty, value); }
        }
        public static readonly DependencyProperty SvgFilenameProperty = DependencyProperty.Register(
            "SvgFilename", typeof(Uri), typeof(CircleWatch));
        public bool isSvgView
        {
            get { return (bool)GetValue(isSvgViewProperty); }
            set { SetValue(isSvgViewProperty, value); }
        }
        public static readonly DependencyProperty isSvgViewProperty = DependencyProperty.Register(
           "isSvgView", typeof(bool), typeof(CircleWatch), new PropertyMetadata(false));
        public event PropertyChangedEventHandler PropertyChanged = delegate { };
        protected void NotifyPropertyChanged(string prop)
        {
            // Names that TypeDescriptor does not find as properties of this control are dropped
            // without raising the event.
            if (TypeDescriptor.GetProperties(this)[prop] == null) return;
            var handler = PropertyChanged;
            handler?.Invoke(this, new PropertyChangedEventArgs(prop));
        }
        protected virtual void NotifyPropertyChangedNew([CallerMemberName] string propertyName = null)
        {
            PropertyChangedEventHandler handler = PropertyChanged;
            handler?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }
        /// <summary>
        /// Returns false and changes nothing when the value equals the stored one or when
        /// validateValue rejects the old/new pair. Otherwise it stores the value, raises
        /// PropertyChanged under the caller's member name, and then runs onChanged.
        /// </summary>
        public bool SetProperty<T>(ref T backingStore, T value,
                                     [CallerMemberName]string propertyName = "",
                                     Action onChanged = null,
                                     Func<T, T, bool> validateValue = null)
        {
            if (EqualityComparer<T>.Default.Equals(backingStore, value))
                return false;

            if (validateValue != null && !validateValue(backingStore, value))
                return false;

            backingStore = value;
            NotifyPropertyChanged(propertyName);
            onChanged?.Invoke();

            return true;
        }
        System.Windows.Threading.DispatcherTimer timer;
        System.Windows.Threading.DispatcherTimer dT = new System.Windows.Threading.DispatcherTimer();
        /// <summary>
        /// Both fields start at construction time, while the dependency properties default to
        /// DateTime.MinValue. Until a date is set, the span is measured from when the control was
        /// created. Setting a date to default(DateTime) raises no callback and leaves the field at
        /// construction time.
        /// </summary>
        DateTime _startDate = DateTime.Now;
        DateTime _endDate = DateTime.Now;
        public CircleWatch()
        {
            this.InitializeComponent();
            timer = new System.Windows.Threading.DispatcherTimer();
            timer.Interval = TimeSpan.FromSeconds(1);
            timer.Start();
            timer.Tick += new EventHandler((s, a) =>
            {
                // The parts are not zero-padded, so 9:05:03 shows as "9:5:3". The date text below
                // is set once and is never refreshed.
                time.Text = DateTime.Now.Hour.ToString() + ":" + DateTime.Now.Minute.ToString() + ":" + DateTime.Now.Second.ToString();
            });
            this.date.Text = DateTime.Now.ToShortDateString();

        }
        double _startAngle1;
        public double StartAngle1
        {
            get
            {
                return _startAngle1;
            }
            set
            {
                SetProperty(ref _startAngle1, value);
            }
        }
        double _startAngle2;
        public double StartAngle2
        {
            get
            {
                return _startAngle2;
            }
            set
            {
                SetProperty(ref _startAngle2, value);
            }
        }
        double _startAngle3;
        public double StartAngle3
        {
            get
            {
                return _startAngle3;
            }
            set
            {
                SetProperty(ref _startAngle3, value);
            }
        }
        string _hoursValue;
        public string HoursValue
        {
            get
            {
                return _hoursValue;
            }
            set
            {
                SetProperty(ref _hoursValue, value);
            }
        }
        string _daysValue;
        public string DaysValue
        {
            get
            {
                return _daysValue;
            }
            set
            {
                SetProperty(ref _daysValue, value);

            }
        }
        string _weekValue;
        public string WeekValue
        {
            get
            {
                return _weekValue;
            }
            set
            {
                SetProperty(ref _weekValue, value);
            }
        }
        void Data_Change()
        {
            // The cast truncates the absolute total day count before the integer division by 7.
            // Days is the remainder, while hours and minutes are the span's components. Abs makes
            // the order of the two dates irrelevant. Example: 10 days 6 hours 30 minutes gives
            // weeks 1, days 3, hours 6, minutes 30.
            double weeks = (int)Math.Abs((_endDate - _startDate).TotalDays) / 7;
            double days = Math.Abs((_endDate - _startDate).Days) - (int)weeks * 7;
            double hours = Math.Abs((_endDate - _startDate).Hours);
            double minutes = Math.Abs((_endDate - _startDate).Minutes);

            // 15 degrees per hour, so 24 hours make 360. The example gives 6*15 + 30*15/60 = 97.5.
            double angle1 = hours * 15 + minutes * 15 / 60;
            StartAngle1 = angle1;
            // Each arc is asked to re-render right after its angle is set.
            level1Arc.InvalidateVisual();

            // 51 degrees per day, plus the hour and minute fractions of a day. The example gives
            // 153 + 12.75 + 1.0625 = 166.8125. Because days never exceed 6, this stays below 360.
            double angle2 = days * 51 + hours * 51 / 24 + minutes * 51 / 24 / 60;
            StartAngle2 = angle2;
            level2Arc.InvalidateVisual();
            // 90 degrees per week, with days scaled by 90/7 and hours by 90/24. The example gives
            // 90 + about 38.57 + 22.5 + 1.875, about 152.95. The stored angle is capped at 360.
            double angle3 = weeks * 90 + days * 90 / 7 + hours * 90 / 24 + minutes * 90 / 24 / 60;
            StartAngle3 = angle3 >= 360 ? 360 : angle3;

            level3Arc.InvalidateVisual();

            // The values are whole-number doubles, so the texts read like "6", "3" and "1" for the
            // example.
            HoursValue = hours.ToString();
            DaysValue = days.ToString();
            WeekValue = weeks.ToString();

        }
    }
}
