/*
 * Registers three console actions that give fixed responses. Host detection fills
 * Configuration.ConsoleHosts with three entries, installer validation sets the EULA from a debug
 * resource, and flow generation hands Configuration to ConsoleTemplateFragment. Each handler
 * returns success unconditionally. Each key joins a group name and an action name with
 * ActionSeparator.
 */
using EvveVex.SmartDeployment.Engine.Model;
using EvveVex.SmartDeployment.Templates;
using EvveVex.SmartDeployment.Templates.Console;
using System;
using System.Collections.Generic;

namespace EvveVex.SmartDeployment.Templates.Test
{
    public class ConsoleTestTemplate : ConsoleTemplate
    {
        public override void SetMethods()
        {
            SetMethod($"Host{ActionSeparator}Detect", parent =>
            {
                // The third host gets no DetectedBuild, so that property keeps its default value
                // of null.
                Configuration.ConsoleHosts = new List<StorableConsoleHostData> 
                {
                    new StorableConsoleHostData{ Host = "server1" , DetectedBuild = new Version("1.0")},
                    new StorableConsoleHostData{ Host = "server2" , DetectedBuild = new Version("1.0")},
                    new StorableConsoleHostData{ Host = "server3" },
                }; 

                return OperationActionResult.ResultSuccessful;
            });
            SetMethod($"Installer{ActionSeparator}InstallerValid", parent =>
            {
                Configuration.Eula = Resources.UI_DEBUG_EULA;
                return OperationActionResult.ResultSuccessful;
            });
            SetMethod($"Installer{ActionSeparator}GenerateExecutionFlow", parent =>
            {
                ConsoleTemplateFragment.GenerateExecutionFlow(Configuration);
                return OperationActionResult.ResultSuccessful;
            });
        }
    }
}
