using System;

namespace CrmCsvImporterAvalonia.ViewModels;

/// <summary>
/// Mark VM property as save in global app settings
/// </summary>
[AttributeUsage(AttributeTargets.Property)]
public class SaveSettingGlobalAttribute : Attribute
{
}
