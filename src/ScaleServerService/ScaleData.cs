/*
 * ScaleData is a remotable complex type that carries one scale's id, name, description, weight as
 * text, and two flags for showing reboot and zero actions. Each setter stores its value and raises
 * a property-changed notification with the property's name. ReadComplex and WriteComplex stream
 * the six fields in one of two fixed orders chosen by RecordStrictOrder, and the read order
 * matches the write order in each mode.
 */
namespace ScaleServerService
{
  using System;
  using System.Reflection;
  using RemObjects.SDK;
  
  // 
  // RemObjects SDK server library for .NET (C#) - generated code
  // Generated on 10/6/2018 9:59:09 PM
  // 
  
  // ScaleData
  [Serializable]
  [Obfuscation(Exclude=true)]
  [RemObjects.SDK.Remotable(ActivatorClass=typeof(ScaleData_Activator))]
  public class ScaleData : RemObjects.SDK.Types.ComplexType
  {
    /// 
    /// Oid property
    /// 
    private Guid ___Oid;
    
    /// <summary>
    /// Guid that identifies the scale.
    /// </summary>
    public virtual Guid Oid
    {
      get
      {
        return ___Oid;
      }
      set
      {
        ___Oid = value;
        TriggerPropertyChanged("Oid");
      }
    }
    
    /// 
    /// Name property
    /// 
    private String ___Name;
    
    /// <summary>
    /// Streamed as UTF-8, which matches ReadUtf8String and WriteUtf8String below.
    /// </summary>
    [StreamAs(StreamingFormat.UTF8)]
    public virtual String Name
    {
      get
      {
        return ___Name;
      }
      set
      {
        ___Name = value;
        TriggerPropertyChanged("Name");
      }
    }
    
    /// 
    /// Description property
    /// 
    private String ___Description;
    
    [StreamAs(StreamingFormat.UTF8)]
    public virtual String Description
    {
      get
      {
        return ___Description;
      }
      set
      {
        ___Description = value;
        TriggerPropertyChanged("Description");
      }
    }
    
    /// 
    /// Weight property
    /// 
    private String ___Weight;
    
    /// <summary>
    /// The weight is carried as text, so the sender decides its formatting.
    /// </summary>
    [StreamAs(StreamingFormat.UTF8)]
    public virtual String Weight
    {
      get
      {
        return ___Weight;
      }
      set
      {
        ___Weight = value;
        TriggerPropertyChanged("Weight");
      }
    }
    
    /// 
    /// ShowReboot property
    /// 
    private Boolean ___ShowReboot;
    
    /// <summary>
    /// Flag that controls whether the reboot action is shown.
    /// </summary>
    public virtual Boolean ShowReboot
    {
      get
      {
        return ___ShowReboot;
      }
      set
      {
        ___ShowReboot = value;
        TriggerPropertyChanged("ShowReboot");
      }
    }
    
    /// 
    /// ShowZero property
    /// 
    private Boolean ___ShowZero;
    
    public virtual Boolean ShowZero
    {
      get
      {
        return ___ShowZero;
      }
      set
      {
        ___ShowZero = value;
        TriggerPropertyChanged("ShowZero");
      }
    }
    
    /// <summary>
    /// With strict order the fields are read in declaration order; otherwise the fields are read in
    /// alphabetical order of their names.
    /// </summary>
    public override void ReadComplex(Serializer serializer)
    {
      if (serializer.RecordStrictOrder)
      {
        Oid = serializer.ReadGuid("Oid");
        Name = serializer.ReadUtf8String("Name");
        Description = serializer.ReadUtf8String("Description");
        Weight = serializer.ReadUtf8String("Weight");
        ShowReboot = serializer.ReadBoolean("ShowReboot");
        ShowZero = serializer.ReadBoolean("ShowZero");
      }
      else
      {
        // This non-strict order must stay the same as the non-strict branch of WriteComplex.
        Description = serializer.ReadUtf8String("Description");
        Name = serializer.ReadUtf8String("Name");
        Oid = serializer.ReadGuid("Oid");
        ShowReboot = serializer.ReadBoolean("ShowReboot");
        ShowZero = serializer.ReadBoolean("ShowZero");
        Weight = serializer.ReadUtf8String("Weight");
      }
    }
    
    /// <summary>
    /// Writes the fields in the same two orders that ReadComplex reads them.
    /// </summary>
    public override void WriteComplex(Serializer serializer)
    {
      if (serializer.RecordStrictOrder)
      {
        serializer.WriteGuid("Oid", Oid);
        serializer.WriteUtf8String("Name", Name);
        serializer.WriteUtf8String("Description", Description);
        serializer.WriteUtf8String("Weight", Weight);
        serializer.WriteBoolean("ShowReboot", ShowReboot);
        serializer.WriteBoolean("ShowZero", ShowZero);
      }
      else
      {
        serializer.WriteUtf8String("Description", Description);
        serializer.WriteUtf8String("Name", Name);
        serializer.WriteGuid("Oid", Oid);
        serializer.WriteBoolean("ShowReboot", ShowReboot);
        serializer.WriteBoolean("ShowZero", ShowZero);
        serializer.WriteUtf8String("Weight", Weight);
      }
    }
  }
}
