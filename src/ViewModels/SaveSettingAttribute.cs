using System;

namespace CrmCsvImporterAvalonia.ViewModels;

/// <summary>
/// Mark VM property as save in global vm settings
/// </summary>
[AttributeUsage(AttributeTargets.Property)]
public class SaveSettingAttribute : Attribute
{
}
