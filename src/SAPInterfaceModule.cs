/*
 * Registers the SAP interface module as a plugin through a MEF export whose metadata carries its
 * id, name, description, version and minimum kernel version. The class has no members, so the
 * module is identified entirely by these attributes.
 */
using System.ComponentModel.Composition;
using UBIK.Injection;

namespace UBIK.Interface.Module.SAP
{
    [Export(typeof(IUbikPlugin))]
    [ExportMetadata("ID", "1A53C8CC-2103-4E14-9947-E1B00D840DA5")]
    [ExportMetadata("Type", typeof(SAPInterfaceModule))]
    [ExportMetadata("Name", "SAPInterface")]
    [ExportMetadata("Description", "SAP Interface Module")]
    [ExportMetadata("Version", 1)]
    [ExportMetadata("Company", "Fentalin GmbH")]
    [ExportMetadata("MinimumKernelVersion", "4.0.0.0")]
    public class SAPInterfaceModule : IUbikPlugin
    {
    }
}
