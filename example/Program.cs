// The host's part of an import, as the NI platform does it when the user imports a hardware configuration file.
// Usage: <file> [InteractionBehavior: None|OnFailure|Force] [ExitBehavior: Never|Success|Always] [ImportBehavior of a retrying import: Merge|Replace]
// This machine's hardware and installed packages come from the file named by NI_SIMULATED_SYSTEM.
using System;
using NationalInstruments.Composition;
using NationalInstruments.ImportHardwareConfiguration;
using NationalInstruments.ImportHardwareConfiguration.Controls;
using NationalInstruments.ImportHardwareConfiguration.SystemManagement;
using NationalInstruments.ImportHardwareConfiguration.ViewModel;
using NationalInstruments.SystemApi;
using NationalInstruments.SystemManagement;
using NationalInstruments.SystemManagement.Platform;

if (args.Length == 0)
{
    Console.Error.WriteLine("usage: <file> [None|OnFailure|Force] [Never|Success|Always] [retrying import: Merge|Replace]");
    return 2;
}

var options = new ImportHardwareConfigurationOptions(args[0])
{
    InteractionBehavior = args.Length > 1 ? Enum.Parse<ConflictResolutionInteractionMode>(args[1]) : ConflictResolutionInteractionMode.None,
    ExitBehavior = args.Length > 2 ? Enum.Parse<ExitMode>(args[2]) : ExitMode.Never,
    ImportBehavior = args.Length > 3 ? Enum.Parse<ImportMode>(args[3]) : ImportMode.Merge,
    RetryOnFailure = args.Length > 3,
};

// No HardwareManager: the importer creates this machine's own instance.
var viewModel = new ImportDialogViewModel(options, new ImportLogger(), new CompositionHost(), null, OSInformation.OSType == OSType.Windows);
await viewModel.PerformInitialValidationOrImportAsync();

Console.WriteLine($"{viewModel.DialogTitle}: {viewModel.DialogState}");
if (viewModel.DialogState == ImportDialogState.ConflictResolution)
{
    foreach (var item in viewModel.TopLevelItems)
    {
        Console.WriteLine($"  {SystemApiHelpers.FormatDeviceRepresentation(item.Source.PropertyBag)} -> {item.SelectedOption?.Label ?? "(none)"} [{item.Validity}]");
    }
}

Console.WriteLine(viewModel.Report);
return viewModel.ImportSucceeded == true ? 0 : 1;
