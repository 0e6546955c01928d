// .NET has its own System.Net.IPNetwork since version 8. The templates import both System.Net and
// EvveVex.Integrations.Common.Net and mean the latter's IPNetwork (a class with usable addresses
// and overlap checks), so the name is bound to it here for every file of the project.
global using IPNetwork = EvveVex.Integrations.Common.Net.IPNetwork;
