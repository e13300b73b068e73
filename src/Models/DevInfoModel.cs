/*
 * Holds the identity and capability flags of one connected device for data binding. Only Name and
 * Flag raise PropertyChanged when set; the other properties are plain stores, so a bound view is
 * not told when they change.
 */
using LogReader.Data;
using System;

namespace LogReader.Models
{
    /// <summary>
    /// 设备信息管理类
    /// </summary>
    public class DevInfoModel : System.ComponentModel.INotifyPropertyChanged //实现INotifyPropertyChanged，设置是否有数据变化
    {
        /////////////////////////////内部设备信息/////////////////////////////////
        string NameInside = "-";                        //设备名称
        /// <summary>
        /// Defaults to 0, and init does not touch it.
        /// </summary>
        uint AddrInside;                                //设备地址
        string FlagInside = "-";                        //设备唯一标识
        /// <summary>
        /// The serial number and both version strings start empty, and init leaves them as they
        /// are.
        /// </summary>
        string SerialNumberInside = "";                 //设备序列号
        string MainVersionInside = "";                  //主版本
        string TFTVersionInside = "";                   //Tft
        /// <summary>
        /// Starts as a shared empty array rather than null.
        /// </summary>
        Controller[] ControllersInside = Array.Empty<Controller>();              //设备控制器 ID
        bool LogInside;                                 //是否允许记录日志
        bool FactoryResetInside;
        bool PasswordResetInside;                       //是否支持密码

        /// <summary>
        /// 构造函数
        /// </summary>
        public DevInfoModel()
        {
            init();
        }

        /// <summary>
        /// 构造函数
        /// </summary>
        /// <param name="_name">设备名称</param>
        public DevInfoModel(string _name)
        {
            // init runs first, so the name given here replaces the default "-". This assignment
            // goes straight to the field and raises no PropertyChanged.
            init();
            NameInside = _name;
        }

        /// <summary>
        /// 初始化函数
        /// </summary>
        private void init()
        {
            // Resets the controller list, the name, the flag and the three capability flags; the
            // address, serial number and versions keep their current values.
            ControllersInside = Array.Empty<Controller>();
            NameInside = "-";
            FlagInside = "-";
            LogInside = false;
            FactoryResetInside = false;
            PasswordResetInside = false;
        }

        /// <summary>
        /// 设备名称
        /// </summary>
        public string Name
        {
            get { return NameInside; }
            set
            {
                NameInside = value;
                // The notification fires on every assignment, even when the value is unchanged.
                OnPropertyChanged("Name");
            }
        }

        /// <summary>
        /// 设备唯一标识
        /// </summary>
        public string Flag
        {
            get { return FlagInside; }
            set
            {
                FlagInside = value;
                OnPropertyChanged("Flag");
            }
        }

        /// <summary>
        /// 设备地址
        /// </summary>
        public uint Addr
        {
            get { return AddrInside; }
            // Setters from here on do not raise PropertyChanged.
            set { AddrInside = value; }
        }

        /// <summary>
        /// 设备序列号
        /// </summary>
        public string SerialNumber
        {
            get { return SerialNumberInside; }
            set { SerialNumberInside = value; }
        }

        /// <summary>
        /// 主控版本
        /// </summary>
        public string MainVersion
        {
            get { return MainVersionInside; }
            set { MainVersionInside = value; }
        }

        /// <summary>
        /// TFT版本
        /// </summary>
        public string TFTVersion
        {
            get { return TFTVersionInside; }
            set { TFTVersionInside = value; }
        }

        /// <summary>
        /// 设备控制器 ID
        /// </summary>
        public Controller[] Controllers
        {
            get { return ControllersInside; }
            set { ControllersInside = value; }
        }

        /// <summary>
        /// 是否允许记录日志
        /// </summary>
        public bool Log
        {
            get { return LogInside; }
            set { LogInside = value; }
        }

        /// <summary>
        /// 是否支持工厂复位
        /// </summary>
        public bool FactoryReset
        {
            get { return FactoryResetInside; }
            set { FactoryResetInside = value; }
        }

        /// <summary>
        /// 是否支持密码
        /// </summary>
        public bool PasswordReset
        {
            get { return PasswordResetInside; }
            set { PasswordResetInside = value; }
        }

        /// <summary>
        /// 实现接口 PropertyChanged 的方法PropertyChanged
        /// </summary>
        public event System.ComponentModel.PropertyChangedEventHandler PropertyChanged;

        /// <summary>
        /// 声明接口PropertyChanged的PropertyChanged方法
        /// </summary>
        /// <param name="_PropertyName">发声变化后拿到的参数</param>
        public virtual void OnPropertyChanged(string _PropertyName)
        {
            // Nothing is raised when no handler has subscribed.
            if (this.PropertyChanged != null)
            {
                this.PropertyChanged(this, new System.ComponentModel.PropertyChangedEventArgs(_PropertyName));
            }
        }

        /// <summary>
        /// 控制器对象
        /// </summary>
        public class Controller
        {
            public uint ID;
        }
    }
}
