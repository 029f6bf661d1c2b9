// The program's registration scans assemblies for these: InitAttribute.InitEntryPoints maps the
// [Provider] classes' [DataSpace]/[ForLookup] methods, Environment.InitBuiltIns the [Extension]
// classes' [BuiltIn] methods and the [CreateManaged] classes.
[assembly: ExtendedDataSpace.Init]
[assembly: DoScript.DoScriptInit]
