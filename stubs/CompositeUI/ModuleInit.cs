// Stands in for Microsoft's Composite UI Application Block: module initialisers and loading a module assembly.
using System;
using System.Reflection;

namespace Microsoft.Practices.CompositeUI
{
    public class ModuleInit
    {
        public virtual void Load() { }
    }

    public static class ModuleLoader
    {
        // Registers the assembly's [Service] classes in the work item, then creates and runs its ModuleInit classes.
        public static void Load(WorkItem rootWorkItem, Assembly assembly)
        {
            Type[] types = assembly.GetTypes();
            foreach (Type t in types)
            {
                var attr = (ServiceAttribute)Attribute.GetCustomAttribute(t, typeof(ServiceAttribute));
                if (attr != null && !t.IsAbstract)
                    rootWorkItem.Services.AddNew(t, attr.RegisterAs ?? t);
            }
            foreach (Type t in types)
            {
                if (!typeof(ModuleInit).IsAssignableFrom(t) || t.IsAbstract) continue;
                var init = (ModuleInit)Activator.CreateInstance(t, true);
                rootWorkItem.BuildUp(init);
                init.Load();
            }
        }
    }
}
