/*
 * Adapts a serial SECS/GEM equipment connection to the application side: it owns one
 * SecsGemSerialEquipment, forwards its received data, and exposes its commands as pass-through
 * methods that return a reason through an out parameter. Initialize opens the equipment and, only
 * if that succeeds, links the equipment back to this object and subscribes module-scoped
 * operations on OP. NotifyEvent turns a numeric CEID into one of the named parameterless events
 * using lookup tables rebuilt on every call. NotifyAlarm forwards an alarm text to OnAlarm.
 */
using System;
using System.Collections.Generic;
using Torrozo.Core.RT.OperationCenter;
using Torrozo.Core.RT.SCCore;
using SecsGemSerial.Core.Model;
using DelegateSecsGemEvent = SecsGemSerial.Core.DelegateSecsGemEvent;
using SecsGemSerial.Core;

namespace SecsGemSerial.Application
{
    public class SecsGemSerialApplication: Core.ISerialEquipment
    {
        #region Variables

        /// <summary>
        /// Created once in the constructor and never replaced, so every pass-through method relies
        /// on it being non-null.
        /// </summary>
        private Core.SecsGemSerialEquipment _serialEquipment;        

        private Core.EnumData.EnumAccessMode _accessMode;

        /// <summary>
        /// Raised only by NotifyAlarm with the alarm text passed through unchanged.
        /// </summary>
        public event DelegateSecsGemEvent.NotifyAlarmEventHandler OnAlarm;        

        /// <summary>
        /// Each CEID event below is raised only through NotifyEvent, by looking up its numeric code
        /// in one of the three tables built in CreateDictionaries.
        /// </summary>
        public event DelegateSecsGemEvent.NotifyCEIDEventHandler OnPodRemoved;
        public event DelegateSecsGemEvent.NotifyCEIDEventHandler OnPodPlaced;
        public event DelegateSecsGemEvent.NotifyCEIDEventHandler OnEnterAutoMode;
        public event DelegateSecsGemEvent.NotifyCEIDEventHandler OnEnterManualMode;
        public event DelegateSecsGemEvent.NotifyCEIDEventHandler OnPlusPowerUp;
        public event DelegateSecsGemEvent.NotifyCEIDEventHandler OnLoadCysleStartedPlatForm1;
        public event DelegateSecsGemEvent.NotifyCEIDEventHandler OnLoadCysleCompletedPlatForm1;
        public event DelegateSecsGemEvent.NotifyCEIDEventHandler OnUnLoadCycleStartedPlatForm1;
        public event DelegateSecsGemEvent.NotifyCEIDEventHandler OnUnLoadCycleCompletedPlatForm1;
        public event DelegateSecsGemEvent.NotifyCEIDEventHandler OnHomeCycleStarted;
        public event DelegateSecsGemEvent.NotifyCEIDEventHandler OnHomeCycleCompleted;
        public event DelegateSecsGemEvent.NotifyCEIDEventHandler OnCassetteReleasedPlatForm1;

        public event DelegateSecsGemEvent.NotifyCEIDEventHandler OnLoadStartedPlatForm2;
        public event DelegateSecsGemEvent.NotifyCEIDEventHandler OnLoadCycleCompletedPlatForm2;
        public event DelegateSecsGemEvent.NotifyCEIDEventHandler OnUnLoadStartedPlatForm2;
        public event DelegateSecsGemEvent.NotifyCEIDEventHandler OnUnLoadCysleCompletedPlatForm2;
        public event DelegateSecsGemEvent.NotifyCEIDEventHandler OnCassetteReleasedPlatForm2;

        public event DelegateSecsGemEvent.NotifyCEIDEventHandler OnPortLockCompleted;
        public event DelegateSecsGemEvent.NotifyCEIDEventHandler OnPortUnLockCompleted;
        public event DelegateSecsGemEvent.NotifyCEIDEventHandler OnPortLockUnlockFailure;
        public event DelegateSecsGemEvent.NotifyCEIDEventHandler OnPortOpenCompleted;
        public event DelegateSecsGemEvent.NotifyCEIDEventHandler OnPortCloseCompleted;
        public event DelegateSecsGemEvent.NotifyCEIDEventHandler OnPortOpenStarted;
        public event DelegateSecsGemEvent.NotifyCEIDEventHandler OnPortCloseStarted;

        public event DelegateSecsGemEvent.NotifyCEIDEventHandler OnCassetteReleased;

        public event DelegateSecsGemEvent.NotifyCEIDEventHandler OnPreLoadCycleStartedPlatForm1;
        public event DelegateSecsGemEvent.NotifyCEIDEventHandler OnPreLoadCycleCompletedPlatForm1;
        public event DelegateSecsGemEvent.NotifyCEIDEventHandler OnPreUnLoadCycleStartedPlatForm1;
        public event DelegateSecsGemEvent.NotifyCEIDEventHandler OnPreUnLoadCycleCompletedPlatForm1;

        public event DelegateSecsGemEvent.NotifyCEIDEventHandler OnClearedToolAreaDuringLoadCycle;
        public event DelegateSecsGemEvent.NotifyCEIDEventHandler OnClearedToolAreaDuringUnloadCycle;

        public event DelegateSecsGemEvent.NotifyCEIDEventHandler OnPreLoadCycleStartedPlatForm2;
        public event DelegateSecsGemEvent.NotifyCEIDEventHandler OnPreLoadCycleCompletedPlatForm2;
        public event DelegateSecsGemEvent.NotifyCEIDEventHandler OnPreUnLoadCycleStartedPlatForm2;
        public event DelegateSecsGemEvent.NotifyCEIDEventHandler OnPreUnLoadCycleCompletedPlatForm2;

        public event DelegateSecsGemEvent.NotifyCEIDEventHandler OnE84TransferBlocked;
        public event DelegateSecsGemEvent.NotifyCEIDEventHandler OnE84TP125ErrorRecovered;
        public event DelegateSecsGemEvent.NotifyCEIDEventHandler OnE84TP34ErrorRecovered;
        public event DelegateSecsGemEvent.NotifyCEIDEventHandler OnE84PodPresent;
        public event DelegateSecsGemEvent.NotifyCEIDEventHandler OnE84PodRemoved;
        public event DelegateSecsGemEvent.NotifyCEIDEventHandler OnE84PodTypeAuto;
        public event DelegateSecsGemEvent.NotifyCEIDEventHandler OnE84SetPodType1;
        public event DelegateSecsGemEvent.NotifyCEIDEventHandler OnE84SetPodType2;
        public event DelegateSecsGemEvent.NotifyCEIDEventHandler OnE84SetPodType3;        
        public event DelegateSecsGemEvent.NotifyCEIDEventHandler OnE84EnterManual;
        public event DelegateSecsGemEvent.NotifyCEIDEventHandler OnE84EnterAuto;

        /// <summary>
        /// Relays the equipment's OnReceiveData; handlers see the equipment's sender, not this
        /// object.
        /// </summary>
        public event EventHandler<string> OnReceiveData;

        /// <summary>
        /// Maps CEIDs below 40 to their events; holds delegate values copied at build time, not
        /// live links to the event fields.
        /// </summary>
        private Dictionary<int, DelegateSecsGemEvent.NotifyCEIDEventHandler> _dictOnEvents = new Dictionary<int, DelegateSecsGemEvent.NotifyCEIDEventHandler>();
        /// <summary>
        /// Table used for CEIDs from 40 up when _bE84ImplementOld is false; its keys overlap those
        /// of _dictE84OnEvents2.
        /// </summary>
        private Dictionary<int, DelegateSecsGemEvent.NotifyCEIDEventHandler> _dictE84OnEvents1 = new Dictionary<int, DelegateSecsGemEvent.NotifyCEIDEventHandler>();
        /// <summary>
        /// Table used for CEIDs from 40 up when _bE84ImplementOld is true, which is its starting
        /// value.
        /// </summary>
        private Dictionary<int, DelegateSecsGemEvent.NotifyCEIDEventHandler> _dictE84OnEvents2 = new Dictionary<int, DelegateSecsGemEvent.NotifyCEIDEventHandler>();

        private string _moduleName = Strings.StringPool.GetString0();

        /// <summary>
        /// Selects which of the two CEID tables handles codes 40 and above; nothing in this class
        /// changes it after construction.
        /// </summary>
        private bool _bE84ImplementOld = true;
        #endregion

        #region properties
        /// <summary>
        /// 设备模块名称
        /// </summary>
        public string ModuleName
        {
            get { return _moduleName; }
            set { _moduleName = value; }
        }

        /// <summary>
        /// 访问权限
        /// </summary>
        public Core.EnumData.EnumAccessMode AccessMode
        {
            set { _accessMode = value; }
            get { return _accessMode; }
        }

        /// <summary>
        /// Gets a value indicating whether the port is connected.
        /// </summary>
        /// <value>
        /// <c>true</c> if the port is connected; otherwise, <c>false</c>.
        /// </value>
        public bool IsConnected { get { return _serialEquipment != null && _serialEquipment.IsConnected; } }
        #endregion

        #region Constructors
        /// <summary>
        /// SecsGemSerialApplication构造方法
        /// </summary>
        /// <param name="moduleName">SerialEquipment所属模块名称</param>
        /// <param name="serialOptions">串口连接参数（如果不使用串口连接，则设为null）</param>
        public SecsGemSerialApplication(string moduleName, Core.SerialOptions serialOptions, Core.SecsGemSerialOptions secsOptions)
        {
            // The serial and SECS options go straight to the equipment; this class keeps no copy
            // of them.
            _serialEquipment = new Core.SecsGemSerialEquipment(moduleName, serialOptions, secsOptions);
            // Subscribed before Initialize, so data the equipment reports is forwarded as soon as
            // handlers attach to OnReceiveData.
            _serialEquipment.OnReceiveData += RaiseReceiveData;
            // Overwrites the field's initial value; RegistryOPs builds its operation names from
            // this value.
            _moduleName = moduleName;
        }

        void RaiseReceiveData(object sender, string e)
        {
            // Skipping the call when nobody subscribed avoids invoking a null delegate.
            if (OnReceiveData != null)
            {                
                OnReceiveData(sender, e);
            }
        }
        #endregion

        #region Public methods

        /// <summary>
        /// 初始化串口，开启串口通讯与心跳
        /// </summary>
        public void Initialize()
        {
            string error;
            // On failure the method logs and returns early, so the back reference is not set and
            // no operations are subscribed; a later call can retry.
            if (!_serialEquipment.Initilize(out error))
            {
                SerialLogMamager.Instance.Error(ModuleName + " initialization failed!" + error + Strings.StringPool.GetString2());
                return;
            }

            // Gives the equipment a reference back to this object only after a successful start.
            _serialEquipment.SerialEquipment = this;
            // Operation names are fixed at this point, so setting ModuleName afterwards does not
            // rename already subscribed operations.
            RegistryOPs();
        }

        /// <summary>
        /// Clears and refills all three tables so each holds the current delegate of every event; a
        /// delegate is immutable, so handlers added after a previous build are only seen after the
        /// next rebuild.
        /// </summary>
        private void CreateDictionaries()
        {
            _dictOnEvents.Clear();
            _dictE84OnEvents1.Clear();
            _dictE84OnEvents2.Clear();
            // Keys are the CEID numbers matched by NotifyEvent; codes not listed, such as 6 or 39,
            // map to nothing and are ignored.
            _dictOnEvents.Add(1, OnPodRemoved);
            _dictOnEvents.Add(2, OnPodPlaced);
            _dictOnEvents.Add(3, OnEnterAutoMode);
            _dictOnEvents.Add(4, OnEnterManualMode);
            _dictOnEvents.Add(5, OnPlusPowerUp);
            _dictOnEvents.Add(11, OnLoadCysleStartedPlatForm1);
            _dictOnEvents.Add(12, OnLoadCysleCompletedPlatForm1);
            _dictOnEvents.Add(14, OnUnLoadCycleStartedPlatForm1);
            _dictOnEvents.Add(15, OnUnLoadCycleCompletedPlatForm1);
            _dictOnEvents.Add(17, OnHomeCycleStarted);
            _dictOnEvents.Add(18, OnHomeCycleCompleted);
            _dictOnEvents.Add(19, OnCassetteReleasedPlatForm1);
            _dictOnEvents.Add(21, OnLoadStartedPlatForm2);
            _dictOnEvents.Add(22, OnLoadCycleCompletedPlatForm2);
            _dictOnEvents.Add(24, OnUnLoadStartedPlatForm2);
            _dictOnEvents.Add(25, OnUnLoadCysleCompletedPlatForm2);
            _dictOnEvents.Add(29, OnCassetteReleasedPlatForm2);
            _dictOnEvents.Add(31, OnPortLockCompleted);
            _dictOnEvents.Add(32, OnPortUnLockCompleted);
            _dictOnEvents.Add(33, OnPortLockUnlockFailure);
            _dictOnEvents.Add(34, OnPortOpenCompleted);
            _dictOnEvents.Add(35, OnPortCloseCompleted);
            _dictOnEvents.Add(36, OnPortOpenStarted);
            _dictOnEvents.Add(37, OnPortCloseStarted);
            _dictOnEvents.Add(38, OnCassetteReleased);

            // Same codes 40 to 54 as the equipment reports, but with meanings different from those
            // in _dictE84OnEvents2; for example 44 here means pre-unload completed on platform 1.
            _dictE84OnEvents1.Add(40, OnPreLoadCycleStartedPlatForm1);
            _dictE84OnEvents1.Add(41, OnPreLoadCycleCompletedPlatForm1);
            _dictE84OnEvents1.Add(43, OnPreUnLoadCycleStartedPlatForm1);
            _dictE84OnEvents1.Add(44, OnPreUnLoadCycleCompletedPlatForm1);
            _dictE84OnEvents1.Add(46, OnClearedToolAreaDuringLoadCycle);
            _dictE84OnEvents1.Add(47, OnClearedToolAreaDuringUnloadCycle);
            _dictE84OnEvents1.Add(50, OnPreLoadCycleStartedPlatForm2);
            _dictE84OnEvents1.Add(51, OnPreLoadCycleCompletedPlatForm2);
            _dictE84OnEvents1.Add(53, OnPreUnLoadCycleStartedPlatForm2);
            _dictE84OnEvents1.Add(54, OnPreUnLoadCycleCompletedPlatForm2);

            // Covers 40 to 50; for example 44 here raises OnE84PodRemoved.
            _dictE84OnEvents2.Add(40, OnE84TransferBlocked);
            _dictE84OnEvents2.Add(41, OnE84TP125ErrorRecovered);
            _dictE84OnEvents2.Add(42, OnE84TP34ErrorRecovered);
            _dictE84OnEvents2.Add(43, OnE84PodPresent);
            _dictE84OnEvents2.Add(44, OnE84PodRemoved);
            _dictE84OnEvents2.Add(45, OnE84PodTypeAuto);
            _dictE84OnEvents2.Add(46, OnE84SetPodType1);
            _dictE84OnEvents2.Add(47, OnE84SetPodType2);
            _dictE84OnEvents2.Add(48, OnE84SetPodType3);
            _dictE84OnEvents2.Add(49, OnE84EnterManual);
            _dictE84OnEvents2.Add(50, OnE84EnterAuto);
        }

        /// <summary>
        /// For a module named LP1 the subscribed names would be LP1.ModuleOnline, LP1.PushSC,
        /// LP1.RaiseEvent, LP1.RaiseAlarm and LP1.ResetAlarm.
        /// </summary>
        private void RegistryOPs()
        {
            OP.Subscribe(_moduleName + ".ModuleOnline", OpOnline);
            OP.Subscribe(_moduleName + ".PushSC", OpPushSC);
            OP.Subscribe(_moduleName + ".RaiseEvent", OpRaiseEvent);
            OP.Subscribe(_moduleName + ".RaiseAlarm", OpRaiseAlarm);
            OP.Subscribe(_moduleName + ".ResetAlarm", OpResetAlarm);
        }

        /// <summary>
        /// Reports success without doing anything; OpRaiseEvent, OpRaiseAlarm and OpResetAlarm do
        /// the same.
        /// </summary>
        private bool OpOnline(string name, object[] param)
        {
            return true;
        }

        /// <summary>
        /// Expects param[0] to be a system config item name and param[1] its new value; at least
        /// two elements are needed or indexing throws.
        /// </summary>
        private bool OpPushSC(string name, object[] param)
        {
            // Only items already declared in the config are written; an unknown name is logged as
            // a warning and the value dropped.
            if (SC.ContainsItem(param[0].ToString()))
            {
                SC.SetItemValue(param[0].ToString(), param[1]);
            }
            else
            {
                SerialLogMamager.Instance.Warn("SC: " + param[0].ToString() + " no config! Please config it sc in xml file.");
            }
            // Returns true whether or not the item was found, so callers cannot detect the
            // missing-config case from the result.
            return true;
        }

        private bool OpRaiseEvent(string name, object[] param)
        {
            return true;
        }

        private bool OpRaiseAlarm(string name, object[] param)
        {
            return true;
        }

        private bool OpResetAlarm(string name, object[] param)
        {
            return true;
        }

        /// <summary>
        /// Called with an alarm string; when OnAlarm has no handlers the alarm is silently
        /// discarded.
        /// </summary>
        public void NotifyAlarm(string alarm)
        {
            if (OnAlarm != null)
            {
                OnAlarm(alarm);
            }
        }

        /// <summary>
        /// Dispatches a numeric CEID to its named event; codes with no table entry or no
        /// subscribers do nothing and raise no error.
        /// </summary>
        public void NotifyEvent(int ceid)
        {
            // Rebuilt on every call so the tables reflect the current subscribers of each event.
            CreateDictionaries();
            // Codes below 40 always use the main table, regardless of _bE84ImplementOld.
            if (ceid < 40)
            {
                if(_dictOnEvents.ContainsKey(ceid))
                {
                    if(_dictOnEvents[ceid] != null)
                        _dictOnEvents[ceid]();

                }
            }
            else
            {
                // With the flag true, CEID 44 raises OnE84PodRemoved; with it false, the same 44
                // raises OnPreUnLoadCycleCompletedPlatForm1.
                if (_bE84ImplementOld)
                {
                    if(_dictE84OnEvents2.ContainsKey(ceid))
                    {
                        if(_dictE84OnEvents2[ceid] != null)
                            _dictE84OnEvents2[ceid]();
                    }
                }
                else
                {
                    // Codes above 54, and 42, 45, 48 and 49 in this table, have no entry and are
                    // ignored.
                    if(_dictE84OnEvents1.ContainsKey(ceid))
                    {
                        if(_dictE84OnEvents1[ceid] != null)
                            _dictE84OnEvents1[ceid]();
                    }
                }
            }
        }

        /// <summary>
        /// This and the methods after it forward straight to the equipment and return its result
        /// and reason unchanged, with no extra checks here.
        /// </summary>
        public SmifData QueryAllSvids(out string reason)
        {
            return _serialEquipment.QueryAllSvids(out reason);
        }

        public bool FormattedStatusRequest(out string reason)
        {
            return _serialEquipment.FormattedStatusRequest(out reason);
        }

        public bool EnableReport(bool enableReport, out string reason)
        {
            return _serialEquipment.EnableReport(enableReport, out reason);
        }

        public bool LocalControl(out string reason)
        {
            return _serialEquipment.LocalControl(out reason);
        }

        public bool RemoteControl(out string reason)
        {
            return _serialEquipment.RemoteControl(out reason);
        }

        public bool RemoteCommand(Core.EnumData.EnumRemoteCmd remoteCmd, out string reason)
        {
            return _serialEquipment.RemoteCommand(remoteCmd, out reason);
        }

        public bool Loopback(string abs, out string reason)
        {
            return _serialEquipment.Loopback(abs, out reason);
        }

        /// <summary>
        /// The load-port id is passed through as given; its valid range is decided by the
        /// equipment.
        /// </summary>
        public bool AutoMode(byte lpId, out string reason)
        {
            return _serialEquipment.AutoMode(lpId, out reason);
        }

        public bool ManualMode(byte lpId, out string reason)
        {
            return _serialEquipment.ManualMode(lpId, out reason);
        }

        public string TagReadRequest(out string reason)
        {
            return _serialEquipment.TagReadRequest(out reason);
        }

        public bool WriteTag(string data, out string reason)
        {
            return _serialEquipment.WriteTag(data, out reason);
        }

        /// <summary>
        /// Public name EnableAlarm forwards to the equipment's EnabledAlarm with the same flag,
        /// alarm text and reason.
        /// </summary>
        public bool EnableAlarm(bool enable, string alarm, out string reason)
        {
            return _serialEquipment.EnabledAlarm(enable, alarm, out reason);
        }
        #endregion
    }
}
