// Stand-in for the host program's SDK (plug-in contracts) and its plug-in loading. See README.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using RalnoRa.Entities;
using RalnoRa.Entities.TaxFree;
using RalnoRa.Extendable_Interfaces;
using RalnoRa.Framework;
using RalnoRa.Plugins;
using RalnoRa.Utils;

namespace RalnoRa.Entities.TaxFree
{
    public interface IXDEntryPoint
    {
        void Init();
    }

    public interface ITaxFreeProvider
    {
        string Name { get; }
        Uri Icon { get; }
        List<MenuButton> TaxFreeSummaryOptions { get; }
        void InitializeSummaryData(IConfig settings, ref TaxFreeSummaryData summaryData);
        void IssueTaxFree(SalesDocument document, IConfig settings);
        void IssueTaxFree(DocumentHeaderBE document, List<DocumentBodyBE> details, IConfig settings);
        IConfig NewSettingsInstance();
        bool ShowSettings(TaxFreeSettings settings);
        FunctionResponse Validate(SalesDocument document, TaxFreeSettings settings);
        FunctionResponse Validate(DocumentHeaderBE document, List<DocumentBodyBE> details, TaxFreeSettings settings);
    }
}

namespace RalnoRa.Business
{
    public static class TaxFreeManager
    {
        public static List<ITaxFreeProvider> Providers { get; } = new List<ITaxFreeProvider>();

        public static void RegisterProvider(ITaxFreeProvider provider) => Providers.Add(provider);
    }
}

namespace RalnoRa.Extendable_Interfaces
{
    [AttributeUsage(AttributeTargets.Class)]
    public class XDExtensionAttribute : Attribute { }

    public interface IXDApiExecutable
    {
        bool CanBeLoaded { get; }
        string CommandKey { get; }
        string CommandDescription { get; }
        string GroupKey { get; }
        string GroupDescription { get; }
        int Order { get; }
        Uri Icon16 { get; }
        Uri Icon32 { get; }
        DelegateCommand<CommandParameter> ExecuteCommand { get; }
    }
}

namespace RalnoRa.Plugins
{
    public interface IEntityExtensions<T>
    {
        void Finalize(ViewModelBase<T> viewModel);
        void Initialize(ViewModelBase<T> viewModel);
        void OnCreate(T entity);
        void OnDelete(T entity);
        void OnSaved(T entity, bool isNew);
        FunctionResponse OnValidating(T entity, bool forDelete);
    }

    /// <summary>An add-in of the back-office host.</summary>
    public abstract class GCAddinEntryPoint
    {
        public abstract Uri Icon32 { get; }
        public abstract string Title { get; }
        public abstract void RegisterViews(IViewManager manager);
    }

    public interface IEntryPoint
    {
        GCAddinEntryPoint GetEntryPoint();
    }
}

namespace RalnoRa.Library
{
    /// <summary>Loads a plug-in assembly as the host does: starts it, then collects its commands and hooks.</summary>
    public class PluginLoader
    {
        public List<IXDApiExecutable> Commands { get; private set; }
        public List<IEntityExtensions<ItemTransactionDocument>> DocumentHooks { get; private set; }

        public static PluginLoader Load(string assemblyPath)
        {
            // Registers the pack: URI scheme, as a WPF host does.
            _ = System.IO.Packaging.PackUriHelper.UriSchemePack;
            Type[] types;
            try { types = Assembly.LoadFrom(assemblyPath).GetTypes(); }
            catch (ReflectionTypeLoadException e) { types = e.Types.Where(t => t != null).ToArray(); }
            types = types.Where(t => t.IsClass && !t.IsAbstract).ToArray();

            try
            {
                if (XDLicence.IsGC)
                    ((IEntryPoint)Activator.CreateInstance(types.First(Is<IEntryPoint>), true)).GetEntryPoint();
                else
                    ((IXDEntryPoint)Activator.CreateInstance(types.First(Is<IXDEntryPoint>), true)).Init();
            }
            catch (Exception e)
            {
                Console.Error.WriteLine($"O arranque do plug-in falhou: {e.GetBaseException().Message}");
            }

            return new PluginLoader
            {
                Commands = Create<IXDApiExecutable>(types).Where(c => c.CanBeLoaded).OrderBy(c => c.Order).ToList(),
                DocumentHooks = Create<IEntityExtensions<ItemTransactionDocument>>(types).ToList()
            };
        }

        static IEnumerable<T> Create<T>(Type[] types) => types.Where(Is<T>).Select(t => (T)Activator.CreateInstance(t, true));

        /// <summary>A type whose fields name WPF types does not load here: it is no match.</summary>
        static bool Is<T>(Type type)
        {
            try { return typeof(T).IsAssignableFrom(type); }
            catch (TypeLoadException) { return false; }
        }
    }
}
