using System;
using System.CodeDom.Compiler;
using System.ComponentModel;
using System.Diagnostics;
using System.Runtime.Serialization;
using System.ServiceModel;

namespace Evmeria.Lornelin.Service.Logging.ServiceReference1
{
  [GeneratedCode("System.ServiceModel", "4.0.0.0")]
  [ServiceContract(ConfigurationName = "ServiceReference1.ILoggingService")]
  public interface ILoggingService
  {
    [OperationContract(Action = "http://tempuri.org/ILoggingService/Log", ReplyAction = "http://tempuri.org/ILoggingService/LogResponse")]
    int? Log(LoggingData o);

    [OperationContract(Action = "http://tempuri.org/ILoggingService/Construct", ReplyAction = "http://tempuri.org/ILoggingService/ConstructResponse")]
    void Construct(ConstructData d);
  }

  [DebuggerStepThrough]
  [GeneratedCode("System.Runtime.Serialization", "4.0.0.0")]
  [DataContract(Name = "LoggingData", Namespace = "http://schemas.datacontract.org/2004/07/Evmeria.WCF.Logging.Common")]
  [KnownType(typeof (ExtendedLoggingDataV1_1))]
  [Serializable]
  public class LoggingData : IExtensibleDataObject, INotifyPropertyChanged
  {
    [NonSerialized]
    private ExtensionDataObject extensionDataField;
    [OptionalField]
    private string ApplicationCodeField;
    [OptionalField]
    private string DatabaseNameField;
    [OptionalField]
    private string MessageField;
    [OptionalField]
    private MessageType MsgTpeField;
    [OptionalField]
    private string SourceField;

    [Browsable(false)]
    public ExtensionDataObject ExtensionData
    {
      get
      {
        return this.extensionDataField;
      }
      set
      {
        this.extensionDataField = value;
      }
    }

    [DataMember]
    public string ApplicationCode
    {
      get
      {
        return this.ApplicationCodeField;
      }
      set
      {
        if (!object.ReferenceEquals(this.ApplicationCodeField, value))
        {
          this.ApplicationCodeField = value;
          this.RaisePropertyChanged("ApplicationCode");
        }
      }
    }

    [DataMember]
    public string DatabaseName
    {
      get
      {
        return this.DatabaseNameField;
      }
      set
      {
        if (!object.ReferenceEquals(this.DatabaseNameField, value))
        {
          this.DatabaseNameField = value;
          this.RaisePropertyChanged("DatabaseName");
        }
      }
    }

    [DataMember]
    public string Message
    {
      get
      {
        return this.MessageField;
      }
      set
      {
        if (!object.ReferenceEquals(this.MessageField, value))
        {
          this.MessageField = value;
          this.RaisePropertyChanged("Message");
        }
      }
    }

    [DataMember]
    public MessageType MsgTpe
    {
      get
      {
        return this.MsgTpeField;
      }
      set
      {
        if (this.MsgTpeField.Equals(value))
          return;
        this.MsgTpeField = value;
        this.RaisePropertyChanged("MsgTpe");
      }
    }

    [DataMember]
    public string Source
    {
      get
      {
        return this.SourceField;
      }
      set
      {
        if (!object.ReferenceEquals(this.SourceField, value))
        {
          this.SourceField = value;
          this.RaisePropertyChanged("Source");
        }
      }
    }

    public event PropertyChangedEventHandler PropertyChanged;

    protected void RaisePropertyChanged(string propertyName)
    {
      PropertyChangedEventHandler changedEventHandler = this.PropertyChanged;
      if (changedEventHandler == null)
        return;
      PropertyChangedEventArgs e = new PropertyChangedEventArgs(propertyName);
      changedEventHandler(this, e);
    }
  }

  [DebuggerStepThrough]
  [GeneratedCode("System.Runtime.Serialization", "4.0.0.0")]
  [Serializable]
  [DataContract(Name = "ExtendedLoggingDataV1_1", Namespace = "http://schemas.datacontract.org/2004/07/Evmeria.WCF.Logging.Common")]
  public class ExtendedLoggingDataV1_1 : LoggingData
  {
    [OptionalField]
    private string ControllerField;
    [OptionalField]
    private string TransactionGUIDField;

    [DataMember]
    public string Controller
    {
      get
      {
        return this.ControllerField;
      }
      set
      {
        if (!object.ReferenceEquals(this.ControllerField, value))
        {
          this.ControllerField = value;
          this.RaisePropertyChanged("Controller");
        }
      }
    }

    [DataMember]
    public string TransactionGUID
    {
      get
      {
        return this.TransactionGUIDField;
      }
      set
      {
        if (!object.ReferenceEquals(this.TransactionGUIDField, value))
        {
          this.TransactionGUIDField = value;
          this.RaisePropertyChanged("TransactionGUID");
        }
      }
    }
  }

  [DebuggerStepThrough]
  [DataContract(Name = "ConstructData", Namespace = "http://schemas.datacontract.org/2004/07/Evmeria.WCF.Logging")]
  [GeneratedCode("System.Runtime.Serialization", "4.0.0.0")]
  [Serializable]
  public class ConstructData : IExtensibleDataObject, INotifyPropertyChanged
  {
    [NonSerialized]
    private ExtensionDataObject extensionDataField;
    [OptionalField]
    private string DatabaseNameField;

    [Browsable(false)]
    public ExtensionDataObject ExtensionData
    {
      get
      {
        return this.extensionDataField;
      }
      set
      {
        this.extensionDataField = value;
      }
    }

    [DataMember]
    public string DatabaseName
    {
      get
      {
        return this.DatabaseNameField;
      }
      set
      {
        if (!object.ReferenceEquals(this.DatabaseNameField, value))
        {
          this.DatabaseNameField = value;
          this.RaisePropertyChanged("DatabaseName");
        }
      }
    }

    public event PropertyChangedEventHandler PropertyChanged;

    protected void RaisePropertyChanged(string propertyName)
    {
      PropertyChangedEventHandler changedEventHandler = this.PropertyChanged;
      if (changedEventHandler == null)
        return;
      PropertyChangedEventArgs e = new PropertyChangedEventArgs(propertyName);
      changedEventHandler(this, e);
    }
  }

  [DebuggerStepThrough]
  [GeneratedCode("System.ServiceModel", "4.0.0.0")]
  public class LoggingServiceClient : ClientBase<ILoggingService>, ILoggingService
  {
    public LoggingServiceClient()
    {
    }

    public LoggingServiceClient(string endpointConfigurationName)
      : base(endpointConfigurationName)
    {
    }

    public LoggingServiceClient(string endpointConfigurationName, string remoteAddress)
      : base(endpointConfigurationName, remoteAddress)
    {
    }

    public LoggingServiceClient(string endpointConfigurationName, EndpointAddress remoteAddress)
      : base(endpointConfigurationName, remoteAddress)
    {
    }

    public LoggingServiceClient(System.ServiceModel.Channels.Binding binding, EndpointAddress remoteAddress)
      : base(binding, remoteAddress)
    {
    }

    public int? Log(LoggingData o)
    {
      return this.Channel.Log(o);
    }

    public void Construct(ConstructData d)
    {
      this.Channel.Construct(d);
    }
  }

  [GeneratedCode("System.Runtime.Serialization", "4.0.0.0")]
  [DataContract(Name = "MessageType", Namespace = "http://schemas.datacontract.org/2004/07/Evmeria.WCF.Logging.Common")]
  public enum MessageType
  {
    [EnumMember]
    Debug,
    [EnumMember]
    Information,
    [EnumMember]
    Warning,
    [EnumMember]
    Error,
    [EnumMember]
    Success,
    [EnumMember]
    Started,
    [EnumMember]
    Completed,
    [EnumMember]
    Result,
  }
}
