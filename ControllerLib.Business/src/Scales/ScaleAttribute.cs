/*
 * Holds the live state of one weighing scale, plus an optional transfer scale, as properties that
 * report their own changes through INotifyPropertyChanged. Each notifying setter stores the new
 * value and then calls OnPropertyChanged with the property's name, so any subscriber learns of the
 * change right after the field is written. Most setters compare first and stay silent when the
 * value is unchanged, but the three string setters notify on every write. ScaleType and
 * DecimalDigit are plain auto-properties that never notify, and Dispose releases nothing and
 * leaves subscribers attached.
 */
using System;
using System.ComponentModel;

namespace ControllerLib.Business.Scales
{
    /// <summary>
    /// 秤属性
    /// </summary>
    public class ScaleAttribute: INotifyPropertyChanged, IDisposable
    {
        /// <summary>
        /// Raised by OnPropertyChanged with the name of the property that changed; the event args
        /// carry only that name, so a listener must read the new value back from this instance,
        /// which is passed as sender.
        /// </summary>
        public event PropertyChangedEventHandler PropertyChanged;
        /// <summary>
        /// 通知属性值修改
        /// </summary>
        /// <param name="propertyName">修改的属性名称</param>
        protected void OnPropertyChanged(string propertyName)
        {
            // With no subscribers the event field is null, so this check skips the raise instead
            // of throwing a NullReferenceException.
            if (this.PropertyChanged != null)
            {
                // The raise runs synchronously on the thread that called the setter, so listener
                // code runs before the setter returns.
                this.PropertyChanged(this, new PropertyChangedEventArgs(propertyName));
            }
        }

        public delegate void ValueChangeEventArgs(string propertyName, object Value);

        /// <summary>
        /// 仓秤类型，组字计量秤还是熟料计量秤之类的
        /// </summary>
        public ControllerLib.Business.Enum.ScaleTypeEnum ScaleType { get; set; }

        /// <summary>
        /// 是否启用配料秤
        /// </summary>
        private bool _PORL = true;
        /// <summary>
        /// PORL is the only flag in the class that starts as true; every other bool starts as
        /// false.
        /// </summary>
        public bool PORL
        {
            get { return _PORL; }
            set
            {
                // Comparing first makes assigning the current value a no-op: setting true on a
                // flag that is already true raises nothing, so listeners only see real
                // transitions.
                if (_PORL != value)
                {
                    _PORL = value;
                    // This literal must match the property name exactly; a listener that filters
                    // on "PORL" would stop receiving events if the property were renamed and this
                    // string were left as it is.
                    OnPropertyChanged("PORL");
                }
            }
        }


        /// <summary>
        /// 是否选择中转称
        /// </summary>
        private bool _IsMiddleScale = false;
        public bool IsMiddleScale
        {
            get { return _IsMiddleScale; }
            set
            {
                if (_IsMiddleScale != value)
                {
                    _IsMiddleScale = value;
                    OnPropertyChanged("IsMiddleScale");
                }
            }
        }

        /// <summary>
        /// 计量值小数位数
        /// </summary>
        public int DecimalDigit { get; set; }

        /// <summary>
        /// 消零方式
        /// </summary>
        private bool _BlankingWay = false;
        public bool BlankingWay
        {
            get { return _BlankingWay; }
            set
            {
                if (_BlankingWay != value)
                {
                    _BlankingWay = value;
                    OnPropertyChanged("BlankingWay");
                }
            }
        }

        /// <summary>
        /// 共用管路
        /// </summary>
        private bool _SharedPipeline = false;
        public bool SharedPipeline
        {
            get { return _SharedPipeline; }
            set
            {
                if (_SharedPipeline != value)
                {
                    _SharedPipeline = value;
                    OnPropertyChanged("SharedPipeline");
                }
            }
        }

        /// <summary>
        /// 送料询问
        /// </summary>
        private bool _BucketAsking = false;
        public bool BucketAsking
        {
            get { return _BucketAsking; }
            set
            {
                if (_BucketAsking != value)
                {
                    _BucketAsking = value;
                    OnPropertyChanged("BucketAsking");
                }
            }
        }

        /// <summary>
        /// 给定值
        /// </summary>
        double _SetValue = 0;
        /// <summary>
        /// SetValue, TotalMeteringValue and the scale readings below are doubles that start at 0
        /// and share the compare-then-notify setter.
        /// </summary>
        public double SetValue
        {
            get
            {
                return _SetValue;
            }
            set
            {
                // The comparison is exact: going from 10.0 to 10.0000001 counts as a change and
                // raises the event. Because NaN != NaN is true, assigning double.NaN raises it on
                // every write, even when NaN is already stored.
                if (_SetValue != value)
                {
                    _SetValue = value;
                    OnPropertyChanged("SetValue");
                }
            }
        }

        /// <summary>
        /// 累计投放值
        /// </summary>
        double _TotalMeteringValue = 0;
        public double TotalMeteringValue
        {
            get
            {
                return _TotalMeteringValue;
            }
            set
            {
                if (_TotalMeteringValue != value)
                {
                    _TotalMeteringValue = value;
                    OnPropertyChanged("TotalMeteringValue");
                }
            }
        }

        /// <summary>
        /// 秤数值
        /// </summary>
        double _ScaleValue = 0;
        /// <summary>
        /// ScaleValue, PlatScaleValue and MiddleScaleValue are stored independently; setting one
        /// does not update the others or TotalMeteringValue.
        /// </summary>
        public double ScaleValue
        {
            get
            {
                return _ScaleValue;
            }
            set
            {
                if (_ScaleValue != value)
                {
                    _ScaleValue = value;
                    OnPropertyChanged("ScaleValue");
                }
            }
        }

        /// <summary>
        /// 配料秤数值
        /// </summary>
        double _PlatScaleValue = 0;
        public double PlatScaleValue
        {
            get
            {
                return _PlatScaleValue;
            }
            set
            {
                if (_PlatScaleValue != value)
                {
                    _PlatScaleValue = value;
                    OnPropertyChanged("PlatScaleValue");
                }
            }
        }

        /// <summary>
        /// 中转秤数值
        /// </summary>
        double _MiddleScaleValue = 0;
        public double MiddleScaleValue
        {
            get
            {
                return _MiddleScaleValue;
            }
            set
            {
                if (_MiddleScaleValue != value)
                {
                    _MiddleScaleValue = value;
                    OnPropertyChanged("MiddleScaleValue");
                }
            }
        }


        /// <summary>
        /// 中转秤出料时配料秤的重量
        /// </summary>
        double _MiddleScaleZero = 0;
        /// <summary>
        /// Per its summary, this is the batching scale's weight at the moment the transfer scale
        /// discharges; this class does not compute it and stores whatever is assigned.
        /// </summary>
        public double MiddleScaleZero
        {
            get
            {
                return _MiddleScaleZero;
            }
            set
            {
                if (_MiddleScaleZero != value)
                {
                    _MiddleScaleZero = value;
                    OnPropertyChanged("MiddleScaleZero");
                }
            }
        }

        /// <summary>
        /// 秤出料状态
        /// </summary>
        private bool _Discharge = false;
        /// <summary>
        /// Discharge, MiddleDischarge, DischargeValve and MiddleDischargeValve are four separate
        /// flags; nothing here keeps a discharge state in step with its valve state.
        /// </summary>
        public bool Discharge
        {
            get { return _Discharge; }
            set
            {
                if (_Discharge != value)
                {
                    _Discharge = value;
                    OnPropertyChanged("Discharge");
                }
            }
        }

        /// <summary>
        /// 中转秤出料状态
        /// </summary>
        private bool _MiddleDischarge = false;
        public bool MiddleDischarge
        {
            get { return _MiddleDischarge; }
            set
            {
                if (_MiddleDischarge != value)
                {
                    _MiddleDischarge = value;
                    OnPropertyChanged("MiddleDischarge");
                }
            }
        }

        /// <summary>
        /// 风机运行状态
        /// </summary>
        private bool _FanRun = false;
        /// <summary>
        /// FanRun follows the same guarded pattern, so toggling it twice raises two events, one for
        /// each transition.
        /// </summary>
        public bool FanRun
        {
            get { return _FanRun; }
            set
            {
                if (_FanRun != value)
                {
                    _FanRun = value;
                    OnPropertyChanged("FanRun");
                }
            }
        }

        /// <summary>
        /// 仓秤阀门状态
        /// </summary>
        private bool _DischargeValve = false;
        public bool DischargeValve
        {
            get
            {
                return _DischargeValve;
            }
            set
            {
                if (_DischargeValve != value)
                {
                    _DischargeValve = value;
                    OnPropertyChanged("DischargeValve");
                }
            }
        }

        
        /// <summary>
        /// 中转秤阀门状态
        /// </summary>
        private bool _MiddleDischargeValve = false;
        public bool MiddleDischargeValve
        {
            get
            {
                return _MiddleDischargeValve;
            }
            set
            {
                if (_MiddleDischargeValve != value)
                {
                    _MiddleDischargeValve = value;
                    OnPropertyChanged("MiddleDischargeValve");
                }
            }
        }

        /// <summary>
        /// 罐号
        /// </summary>
        private string _TankNo = "";
        public string TankNo
        {
            get { return this._TankNo; }
            set
            {
                // Unlike the bool, int and double setters, the string setters have no equality
                // check. Assigning the same text again still raises PropertyChanged, and null is
                // stored as given, replacing the empty-string default.
                this._TankNo = value;
                OnPropertyChanged("TankNo");
            }
        }

        /// <summary>
        /// 物料编号
        /// </summary>
        private string _MaterialNo = "";
        public string MaterialNo
        {
            get { return this._MaterialNo; }
            set
            {
                // Same unguarded pattern as TankNo: every write reaches listeners, changed or not.
                this._MaterialNo = value;
                OnPropertyChanged("MaterialNo");
            }
        }

        /// <summary>
        /// 物料名称
        /// </summary>
        string  _MaterialName = "";
        public string MaterialName
        {
            get { return this._MaterialName; }
            set
            {
                // Assigning a MaterialName does not touch MaterialNo; the two can be set in either
                // order, and each assignment raises its own event.
                this._MaterialName = value;
                OnPropertyChanged("MaterialName");
            }
        }

        /// <summary>
        /// 数值状态
        /// </summary>
        private int _ValueState = 0;
        /// <summary>
        /// ValueState starts at 0 and has no range check, so any int is stored; the event fires
        /// only when the number actually differs.
        /// </summary>
        public int ValueState
        {
            get { return _ValueState; }
            set
            {
                if (_ValueState != value)
                {
                    // The field is written before the notification so that a listener reading
                    // ValueState inside its handler already sees the new number.
                    _ValueState = value;
                    OnPropertyChanged("ValueState");
                }
            }
        }

        /// <summary>
        /// 销毁资源
        /// </summary>
        public void Dispose()
        {
        }
 
    }
}
