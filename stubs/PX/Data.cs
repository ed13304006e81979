// A plain stand-in for the ERP host's framework (PX.Data, PX.Data.BQL, PX.Common), written from the
// LanneDor callers: the types and members they call, and only the host behaviour that makes them run.
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.ExceptionServices;
using System.Security.Principal;
using PX.Data.WorkflowAPI;

namespace PX.Common
{
    /// <summary>The sign-in of the current thread: company, principal with roles, user name and ID.</summary>
    public static class PXContext
    {
        [ThreadStatic] internal static string Company;
        [ThreadStatic] internal static PX.Data.AccessInfo Access;
        [ThreadStatic] static IPrincipal user;

        /// <summary>Signs the thread in; a null user name leaves nobody signed in to that company.</summary>
        public static void SignIn(string company, string userName, params string[] roles)
        {
            Company = company;
            user = userName == null ? null : new GenericPrincipal(new GenericIdentity(userName), roles);
            // The user ID is derived from the name, so a user keeps one ID across sign-ins.
            Access = new PX.Data.AccessInfo { UserName = userName, UserID = userName == null ? Guid.Empty :
                new Guid(System.Security.Cryptography.MD5.Create().ComputeHash(System.Text.Encoding.UTF8.GetBytes(userName))) };
        }

        public static class PXIdentity { public static IPrincipal AuthUser => user; }
    }
}

namespace PX.Data
{
    public class AccessInfo { public Guid UserID { get; set; } public string UserName { get; set; } }
    public static class PXAccess { public static string GetCompanyName() => PX.Common.PXContext.Company; }

    public class PXException : Exception { public PXException(string message) : base(message) { } }
    public class PXBaseRedirectException : PXException
    {
        public enum WindowMode { NewWindow }
        public PXBaseRedirectException(string message) : base(message) { }
    }
    public class PXRedirectToUrlException : PXBaseRedirectException
    {
        public string Url { get; }
        public WindowMode Mode { get; }
        public PXRedirectToUrlException(string url, WindowMode mode, string message) : base(message) { Url = url; Mode = mode; }
    }

    public enum WebDialogResult { OK, Cancel, Yes, No }
    public enum MessageButtons { YesNo }
    public enum PXCacheRights { Select, Update }

    public interface IBqlTable { }
    public interface IBqlTableSystemDataStorage { }
    public abstract class PXBqlTable
    {
        Dictionary<Type, PXCacheExtension> extensions = new Dictionary<Type, PXCacheExtension>();
        internal object Extension(Type type)
        {
            if (!extensions.TryGetValue(type, out var extension)) extensions[type] = extension = (PXCacheExtension)Activator.CreateInstance(type);
            return extension;
        }
        internal PXBqlTable Copy()
        {
            var copy = (PXBqlTable)MemberwiseClone();
            copy.extensions = extensions.ToDictionary(e => e.Key, e => e.Value.Copy());
            return copy;
        }
    }
    public abstract class PXCacheExtension { internal PXCacheExtension Copy() => (PXCacheExtension)MemberwiseClone(); }
    public abstract class PXCacheExtension<T> : PXCacheExtension where T : IBqlTable { }
    public static class PXCacheEx
    {
        public static T GetExtension<T>(this IBqlTable row) where T : PXCacheExtension => (T)((PXBqlTable)row).Extension(typeof(T));
    }

    [AttributeUsage(AttributeTargets.Class)] public class PXCacheNameAttribute : Attribute { public PXCacheNameAttribute(string name) { } }
    [AttributeUsage(AttributeTargets.Property)] public class PXDefaultAttribute : Attribute { public PXDefaultAttribute(object value) { } }
    [AttributeUsage(AttributeTargets.Method)] public class PXButtonAttribute : Attribute { public bool CommitChanges { get; set; } }
    /// <summary>A field's type; a PXDB one has a column in the database.</summary>
    [AttributeUsage(AttributeTargets.Property)]
    public class PXFieldAttribute : Attribute
    {
        public bool IsKey { get; set; }
        public bool IsUnicode { get; set; }
        public string InputMask { get; set; }
        public bool PreserveTime { get; set; }
        public bool UseTimeZone { get; set; }
    }
    public class PXDBFieldAttribute : PXFieldAttribute { }
    public class PXStringAttribute : PXFieldAttribute { public PXStringAttribute(int length) { } }
    public class PXDecimalAttribute : PXFieldAttribute { public PXDecimalAttribute(int precision) { } }
    public class PXGuidAttribute : PXFieldAttribute { }
    public class PXIntAttribute : PXFieldAttribute { }
    public class PXDateAndTimeAttribute : PXFieldAttribute { }
    public class PXDBStringAttribute : PXDBFieldAttribute { public PXDBStringAttribute(int length) { } }
    public class PXDBDecimalAttribute : PXDBFieldAttribute { public PXDBDecimalAttribute(int precision) { } }
    public class PXDBGuidAttribute : PXDBFieldAttribute { public PXDBGuidAttribute(bool keyGenerated = false) { } }
    public class PXDBBoolAttribute : PXDBFieldAttribute { }
    public class PXDBDateAttribute : PXDBFieldAttribute { }

    /// <summary>A field's caption and its starting UI state; the static methods change that state per row.</summary>
    [AttributeUsage(AttributeTargets.Property | AttributeTargets.Method)]
    public class PXUIFieldAttribute : Attribute
    {
        public string DisplayName { get; set; }
        public bool Visible { get; set; } = true;
        public bool Enabled { get; set; } = true;
        public PXCacheRights MapEnableRights { get; set; }
        public PXCacheRights MapViewRights { get; set; }

        public static void SetVisible<TField>(PXCache cache, object row, bool visible) => cache.UI[(row, PXCache.FieldName(typeof(TField)), false)] = visible;
        public static void SetEnabled<TField>(PXCache cache, object row, bool enabled) => cache.UI[(row, PXCache.FieldName(typeof(TField)), true)] = enabled;
        /// <summary>Null when the cache has no such field, as for the fields of an inactive extension.</summary>
        public static bool? IsVisible(PXCache cache, object row, string field) => State(cache, row, field, false);
        public static bool? IsEnabled(PXCache cache, object row, string field) => State(cache, row, field, true);
        static bool? State(PXCache cache, object row, string field, bool enabled)
        {
            var property = cache.Field(field);
            if (property == null) return null;
            if (cache.UI.TryGetValue((row, field, enabled), out var state) || cache.UI.TryGetValue((null, field, enabled), out state)) return state;
            var ui = property.GetCustomAttribute<PXUIFieldAttribute>();
            return ui == null || (enabled ? ui.Enabled : ui.Visible);
        }
    }

    public static class Events
    {
        public abstract class Args { internal object row; public PXCache Cache { get; internal set; } }
        public abstract class Args<T> : Args { public T Row => (T)row; }
        public class RowSelected<T> : Args<T> { }
        public class RowPersisting<T> : Args<T> { }
        public class FieldUpdated<T, TField> : Args<T> { }
    }

    /// <summary>The rows of one DAC in a graph: the current row, what was read and changed, field UI state.</summary>
    public class PXCache
    {
        public PXGraph Graph { get; }
        public Type ItemType { get; }
        public object Current { get; set; }
        public bool AllowInsert { get; set; } = true;
        public bool AllowUpdate { get; set; } = true;
        public bool AllowDelete { get; set; } = true;
        internal readonly Dictionary<(object, string, bool), bool> UI = new Dictionary<(object, string, bool), bool>();
        internal readonly Dictionary<object, object> Originals = new Dictionary<object, object>();
        internal readonly List<object> Changed = new List<object>();
        internal readonly Type[] Extensions;
        /// <summary>Whether the DAC has a table: a PXDB field on it or on any of its extensions, active or not.</summary>
        internal readonly bool Bound;

        internal PXCache(PXGraph graph, Type itemType)
        {
            Graph = graph; ItemType = itemType;
            var extensions = PXGraph.ProgramTypes.Where(t => t.BaseType == typeof(PXCacheExtension<>).MakeGenericType(itemType)).ToList();
            Extensions = extensions.Where(PXGraph.Active).ToArray();
            Bound = extensions.Append(itemType).SelectMany(t => t.GetProperties()).Any(f => f.GetCustomAttribute<PXDBFieldAttribute>() != null);
        }
        internal static string FieldName(Type field) => char.ToUpperInvariant(field.Name[0]) + field.Name.Substring(1);
        internal PropertyInfo Field(string name) => ItemType.GetProperty(name) ?? Extensions.Select(e => e.GetProperty(name)).FirstOrDefault(p => p != null);
        internal IEnumerable<PropertyInfo> Fields => ItemType.GetProperties().Concat(Extensions.SelectMany(e => e.GetProperties()));
        internal object Owner(object row, PropertyInfo field) => typeof(PXCacheExtension).IsAssignableFrom(field.DeclaringType) ? ((PXBqlTable)row).Extension(field.DeclaringType) : row;

        public object GetOriginal(object row) => Originals.TryGetValue(row, out var original) ? original : null;

        /// <summary>Sets a field as a user types it: the row counts as changed and FieldUpdated is raised.</summary>
        public void SetValueExt<TField>(object row, object value)
        {
            var field = Field(FieldName(typeof(TField)));
            field.SetValue(Owner(row, field), value);
            if (!Changed.Contains(row)) Changed.Add(row);
            Raise(typeof(Events.FieldUpdated<,>).MakeGenericType(ItemType, typeof(TField)), row);
        }

        internal void Raise(Type eventType, object row)
        {
            if (eventType.IsGenericTypeDefinition) eventType = eventType.MakeGenericType(ItemType);
            var args = (Events.Args)Activator.CreateInstance(eventType);
            args.row = row; args.Cache = this;
            foreach (var owner in Graph.Owners)
                foreach (var handler in owner.GetType().GetMethods(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic)
                    .Where(m => m.Name == "_" && m.GetParameters().Length == 1 && m.GetParameters()[0].ParameterType == eventType))
                    PXGraph.Call(handler, owner, args);
        }
    }

    /// <summary>A view: its delegate's rows, else the database's, else the cache's current row; kept until a refresh.</summary>
    public class PXView
    {
        public PXCache Cache { get; }
        internal readonly Func<IEnumerable> Delegate;
        List<object> rows;
        internal PXView(PXCache cache, Func<IEnumerable> source) { Cache = cache; Delegate = source; }
        public void RequestRefresh() => rows = null;
        internal List<object> SelectMulti()
        {
            if (rows != null) return rows;
            if (Delegate != null) return rows = Delegate().Cast<object>().ToList();
            if (Cache.Bound) return rows = PXDatabase.Select(Cache);
            return Cache.Current == null ? new List<object>() : new List<object> { Cache.Current };
        }
    }

    public class PXResultset<T> : List<T> where T : class
    {
        public PXResultset(IEnumerable<T> rows) : base(rows) { }
        public T TopFirst => Count == 0 ? null : this[0];
    }

    public abstract class PXSelectBase { public PXView View { get; internal set; } public PXCache Cache => View.Cache; }
    public abstract class PXSelectBase<T> : PXSelectBase where T : class, IBqlTable, new()
    {
        /// <summary>A delegate's rows are found again by key, so the selected row is the one the view returns now.</summary>
        public T Current
        {
            get
            {
                var current = Cache.Current as T;
                if (current == null || View.Delegate == null) return current;
                var keys = Cache.Fields.Where(f => f.GetCustomAttribute<PXFieldAttribute>()?.IsKey == true).ToList();
                return Select().FirstOrDefault(r => keys.All(k => Equals(k.GetValue(r), k.GetValue(current))));
            }
            set { Cache.Current = value; Cache.Raise(typeof(Events.RowSelected<>), value); }
        }
        public PXResultset<T> Select() => new PXResultset<T>(View.SelectMulti().Cast<T>());
        public T Insert() { var row = new T(); Cache.Current = row; return row; }
        /// <summary>Hands this view's dialog to the user and returns the answer.</summary>
        public WebDialogResult AskExt() => Cache.Graph.Ask(View, null);
        public WebDialogResult Ask(string header, string message, MessageButtons buttons) => Cache.Graph.Ask(View, header + ": " + message);
    }
    public class PXSelect<T> : PXSelectBase<T> where T : class, IBqlTable, new()
    {
        public static PXResultset<T> Select(PXGraph graph) => new PXSelect<T> { View = new PXView(graph.Caches[typeof(T)], null) }.Select();
    }
    public class PXFilter<T> : PXSelectBase<T> where T : class, IBqlTable, new() { }

    public class PXAdapter
    {
        readonly PXCache cache;
        internal PXAdapter(PXCache cache) { this.cache = cache; }
        public IEnumerable Get() => cache.Current == null ? new object[0] : new[] { cache.Current };
    }

    public abstract class PXAction
    {
        public string Name { get; internal set; }
        public string DisplayName { get; internal set; }
        public bool Visible { get; private set; } = true;
        public bool Enabled { get; private set; } = true;
        internal PXGraph Graph; internal object Owner; internal MethodInfo Handler;
        public void SetVisible(bool visible) => Visible = visible;
        public void SetEnabled(bool enabled) => Enabled = enabled;
        /// <summary>Whether the workflow state of the screen's current record offers the action.</summary>
        public bool InState => Graph.Workflow.Allows(Name, Graph.Caches[PrimaryType].Current);
        internal abstract Type PrimaryType { get; }

        /// <summary>Presses the action as a user would; a hidden, disabled or out-of-state action is refused.</summary>
        public IEnumerable Press()
        {
            if (!Visible || !Enabled || Handler == null || !InState) throw new PXException("The action " + DisplayName + " is not available.");
            var cache = Graph.Caches[PrimaryType];
            var result = ((IEnumerable)PXGraph.Call(Handler, Owner, new PXAdapter(cache))).Cast<object>().ToList();
            // The screen shows its record again after the round trip.
            cache.Raise(typeof(Events.RowSelected<>), cache.Current);
            return result;
        }
    }
    public class PXAction<T> : PXAction where T : class, IBqlTable, new() { internal override Type PrimaryType => typeof(T); }

    public class PXCacheCollection
    {
        readonly PXGraph graph; readonly Dictionary<Type, PXCache> caches = new Dictionary<Type, PXCache>();
        internal PXCacheCollection(PXGraph graph) { this.graph = graph; }
        public PXCache this[Type type] => caches.TryGetValue(type, out var cache) ? cache : caches[type] = new PXCache(graph, type);
        internal IEnumerable<PXCache> All => caches.Values;
    }

    public abstract class PXGraphExtension
    {
        internal PXGraph Graph;
        public virtual void Initialize() { }
        public virtual void Configure(PXScreenConfiguration config) { }
    }
    public abstract class PXGraphExtension<TGraph> : PXGraphExtension where TGraph : PXGraph { public TGraph Base => (TGraph)Graph; }
    public abstract class PXGraphExtension<TExt, TGraph> : PXGraphExtension<TGraph> where TGraph : PXGraph where TExt : PXGraphExtension<TGraph> { }

    public class PXGraph
    {
        public AccessInfo Accessinfo { get; } = PX.Common.PXContext.Access ?? new AccessInfo();
        public PXCacheCollection Caches { get; }
        public Dictionary<string, PXAction> Actions { get; } = new Dictionary<string, PXAction>();
        public List<PXGraphExtension> Extensions { get; } = new List<PXGraphExtension>();
        public PXScreenConfiguration Workflow { get; } = new PXScreenConfiguration();
        /// <summary>The user's side of a dialog: gets the view and the message (null for the view's own dialog).</summary>
        public Func<PXView, string, WebDialogResult> Answer { get; set; }
        public PXGraph() { Caches = new PXCacheCollection(this); }

        internal IEnumerable<object> Owners => new object[] { this }.Concat(Extensions);
        internal WebDialogResult Ask(PXView view, string message) => Answer?.Invoke(view, message) ?? WebDialogResult.Cancel;
        public T GetExtension<T>() where T : PXGraphExtension => Extensions.OfType<T>().FirstOrDefault();

        static List<Type> programTypes;
        /// <summary>The types of this framework and of every assembly beside the program that builds on it.</summary>
        internal static List<Type> ProgramTypes => programTypes ?? (programTypes = Directory.GetFiles(AppDomain.CurrentDomain.BaseDirectory, "*.dll")
            .Select(f => { try { return Assembly.LoadFrom(f); } catch (BadImageFormatException) { return null; } })
            .Where(a => a != null && a.GetReferencedAssemblies().Any(r => r.Name == "PX")).Concat(new[] { typeof(PXGraph).Assembly }).Distinct()
            .SelectMany(a => a.GetTypes()).ToList());
        internal static bool Active(Type type) => (bool?)type.GetMethod("IsActive", BindingFlags.Public | BindingFlags.Static)?.Invoke(null, null) ?? true;
        internal static object Call(MethodInfo method, object target, params object[] args)
        {
            try { return method.Invoke(target, args); }
            catch (TargetInvocationException error) { ExceptionDispatchInfo.Capture(error.InnerException).Throw(); throw; }
        }
        static Type ExtensionBase(Type type)
        {
            while (type != null && !(type.IsGenericType && type.Namespace == "PX.Data" && type.Name.StartsWith("PXGraphExtension"))) type = type.BaseType;
            return type;
        }

        /// <summary>Creates the graph with its active extensions, views and actions, then initializes and configures them.</summary>
        public static T CreateInstance<T>() where T : PXGraph, new()
        {
            var graph = new T();
            foreach (var type in ProgramTypes.Where(t => !t.IsAbstract && ExtensionBase(t)?.GetGenericArguments().Last().IsAssignableFrom(typeof(T)) == true && Active(t))
                .OrderBy(t => ExtensionBase(t).GetGenericArguments().Length))
            {
                var extension = (PXGraphExtension)Activator.CreateInstance(type);
                extension.Graph = graph;
                graph.Extensions.Add(extension);
            }
            foreach (var owner in graph.Owners) graph.Wire(owner);
            foreach (var extension in graph.Extensions) extension.Initialize();
            foreach (var extension in graph.Extensions) extension.Configure(graph.Workflow);
            return graph;
        }

        void Wire(object owner)
        {
            foreach (var field in owner.GetType().GetFields(BindingFlags.Instance | BindingFlags.Public))
            {
                var handler = owner.GetType().GetMethod(char.ToLowerInvariant(field.Name[0]) + field.Name.Substring(1), BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
                if (typeof(PXAction).IsAssignableFrom(field.FieldType))
                {
                    var action = (PXAction)Activator.CreateInstance(field.FieldType);
                    action.Name = field.Name; action.Graph = this; action.Owner = owner; action.Handler = handler;
                    var ui = handler?.GetCustomAttribute<PXUIFieldAttribute>();
                    action.DisplayName = ui?.DisplayName ?? field.Name;
                    action.SetVisible(ui?.Visible ?? true); action.SetEnabled(ui?.Enabled ?? true);
                    field.SetValue(owner, Actions[field.Name] = action);
                }
                else if (typeof(PXSelectBase).IsAssignableFrom(field.FieldType))
                {
                    var view = (PXSelectBase)Activator.CreateInstance(field.FieldType);
                    view.View = new PXView(Caches[field.FieldType.GetGenericArguments()[0]], handler == null ? null : (Func<IEnumerable>)(() => (IEnumerable)Call(handler, owner)));
                    field.SetValue(owner, view);
                }
            }
        }

        /// <summary>Saves: RowPersisting for each changed row of a table, then the rows are written.</summary>
        public void Persist()
        {
            var caches = Caches.All.Where(c => c.Bound).ToList();
            foreach (var cache in caches) foreach (var row in cache.Changed) cache.Raise(typeof(Events.RowPersisting<>), row);
            foreach (var cache in caches)
            {
                foreach (var row in cache.Changed) { PXDatabase.Save(cache, row); cache.Originals[row] = ((PXBqlTable)row).Copy(); }
                cache.Changed.Clear();
            }
        }
    }
}

namespace PX.Data.BQL
{
    public interface IBqlField { }
    public interface IBqlString { }
    public interface IBqlGuid { }
    public interface IBqlBool { }
    public interface IBqlInt { }
    public interface IBqlDecimal { }
    public interface IBqlDateTime { }
    public interface IConstant { string Value { get; } }
    public abstract class BqlType<TBql, T> { public abstract class Field<TSelf> : IBqlField { } }
    public abstract class BqlBool : BqlType<IBqlBool, bool> { }
    public abstract class BqlGuid : BqlType<IBqlGuid, Guid> { }
    public abstract class BqlString : BqlType<IBqlString, string>
    {
        public class Constant<TSelf> : IConstant { public string Value { get; } public Constant(string value) { Value = value; } }
    }
}
