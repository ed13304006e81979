// A plain stand-in for the ERP host's workflow API (PX.Data.WorkflowAPI): what Configure declares
// (categories, actions, each state's actions, toolbar duplicates) is kept and applied by the record's state.
using System;
using System.Collections.Generic;
using System.Linq.Expressions;
using PX.Data.BQL;

namespace PX.Data.WorkflowAPI
{
    public class PXScreenConfiguration
    {
        /// <summary>Category ID to display name.</summary>
        public Dictionary<string, string> Categories { get; } = new Dictionary<string, string>();
        /// <summary>The screen's workflow actions, with their category ID.</summary>
        public Dictionary<string, string> Actions { get; } = new Dictionary<string, string>();
        /// <summary>State to its actions, each with whether it is also on the toolbar.</summary>
        public Dictionary<string, Dictionary<string, bool>> States { get; } = new Dictionary<string, Dictionary<string, bool>>();
        public string StateField { get; internal set; }

        public WorkflowContext<TGraph, TPrimary> GetScreenConfigurationContext<TGraph, TPrimary>() where TGraph : PXGraph where TPrimary : class, IBqlTable, new() => new WorkflowContext<TGraph, TPrimary>(this);

        /// <summary>An action of the workflow is offered only in the states that hold it.</summary>
        internal bool Allows(string action, object row)
        {
            if (!Actions.ContainsKey(action)) return true;
            var state = row?.GetType().GetProperty(StateField ?? "")?.GetValue(row) as string;
            return state != null && States.TryGetValue(state, out var actions) && actions.ContainsKey(action);
        }
    }

    public class WorkflowContext<TGraph, TPrimary> where TGraph : PXGraph where TPrimary : class, IBqlTable, new()
    {
        readonly PXScreenConfiguration config;
        internal WorkflowContext(PXScreenConfiguration config) { this.config = config; }
        public CategoryDefinitions Categories { get; } = new CategoryDefinitions();
        public ActionDefinitions<TPrimary> ActionDefinitions { get; } = new ActionDefinitions<TPrimary>();
        public void UpdateScreenConfigurationFor(Func<ScreenDefinition, ScreenDefinition> update) => update(new ScreenDefinition(config));
    }

    public class Category
    {
        internal string ID, Name;
        public Category DisplayName(string name) { Name = name; return this; }
    }
    public class CategoryDefinitions { public Category CreateNew(string id, Func<Category, Category> configure) => configure(new Category { ID = id }); }

    public class ActionDefinition
    {
        internal string Name; internal Category Category; internal bool Toolbar;
        public ActionDefinition WithCategory(Category category) { Category = category; return this; }
        public ActionDefinition IsDuplicatedInToolbar() { Toolbar = true; return this; }
    }
    public class ActionDefinitions<TPrimary> where TPrimary : class, IBqlTable, new()
    {
        public ActionDefinition CreateExisting<TOwner>(Expression<Func<TOwner, PXAction<TPrimary>>> action, Func<ActionDefinition, ActionDefinition> configure)
            => configure(new ActionDefinition { Name = ((MemberExpression)action.Body).Member.Name });
    }

    public class ScreenDefinition
    {
        readonly PXScreenConfiguration config;
        internal ScreenDefinition(PXScreenConfiguration config) { this.config = config; }
        public ScreenDefinition StateIdentifierIs<TField>() where TField : IBqlField { config.StateField = PXCache.FieldName(typeof(TField)); return this; }
        public ScreenDefinition WithCategories(Action<List<Category>> add)
        {
            var categories = new List<Category>(); add(categories);
            foreach (var category in categories) config.Categories[category.ID] = category.Name;
            return this;
        }
        public ScreenDefinition WithActions(Action<List<ActionDefinition>> add)
        {
            var actions = new List<ActionDefinition>(); add(actions);
            foreach (var action in actions) config.Actions[action.Name] = action.Category?.ID;
            return this;
        }
        public ScreenDefinition UpdateDefaultFlow(Func<FlowStates, FlowStates> update) { update(new FlowStates(config)); return this; }
    }

    public class FlowStates
    {
        readonly PXScreenConfiguration config;
        internal FlowStates(PXScreenConfiguration config) { this.config = config; }
        public FlowStates WithFlowStates(Action<FlowStates> states) { states(this); return this; }
        public void Add<TState>() where TState : IConstant, new() => config.States[new TState().Value] = new Dictionary<string, bool>();
        /// <summary>Changes a state that the flow already has.</summary>
        public void Update<TState>(Func<StateActions, StateActions> update) where TState : IConstant, new()
        {
            var state = new TState().Value;
            if (!config.States.TryGetValue(state, out var actions)) throw new PXException("The flow has no state " + state + ".");
            update(new StateActions(actions));
        }
    }

    public class StateActions
    {
        readonly Dictionary<string, bool> actions;
        internal StateActions(Dictionary<string, bool> actions) { this.actions = actions; }
        public StateActions WithActions(Action<StateActions> add) { add(this); return this; }
        public void Add(ActionDefinition action, Func<ActionDefinition, ActionDefinition> configure = null) =>
            actions[action.Name] = configure?.Invoke(new ActionDefinition()).Toolbar ?? false;
    }
}
