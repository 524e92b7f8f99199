// Build step: Debian's Mono System.Data.Entity.dll has none of the System.Data.Resources.* schema
// resources that its metadata loader reads, so creating a MetadataWorkspace fails. The same
// resources stand under the same names in Entity Framework 6's EntityFramework.dll; this copies
// them into a copy of Mono's assembly, written to the folder given, where Mono loads it first.
using System;
using System.IO;
using System.Linq;
using Mono.Cecil;

static class Program
{
    static int Main(string[] args)
    {
        string monoAssembly = args.Length > 1 ? args[1] : "/usr/lib/mono/4.5/System.Data.Entity.dll";
        string source = Path.Combine(AppContext.BaseDirectory, "EntityFramework.dll");
        string target = Path.Combine(args[0], "System.Data.Entity.dll");
        using (AssemblyDefinition ef6 = AssemblyDefinition.ReadAssembly(source))
        using (AssemblyDefinition entity = AssemblyDefinition.ReadAssembly(monoAssembly))
        {
            var missing = ef6.MainModule.Resources.OfType<EmbeddedResource>()
                .Where(r => r.Name.StartsWith("System.Data.Resources.") && !entity.MainModule.Resources.Any(m => m.Name == r.Name))
                .ToList();
            foreach (EmbeddedResource resource in missing)
                entity.MainModule.Resources.Add(new EmbeddedResource(resource.Name, ManifestResourceAttributes.Public, resource.GetResourceData()));
            entity.Write(target);
            Console.WriteLine("EntityResources: {0} schema resources added to {1}", missing.Count, target);
        }
        return 0;
    }
}
