// Stand-in for the workflow runtime (System.Activities), which Mono does not have: only the members
// that the workflow step and its host call, in the real API's namespaces and signatures.
using System;
using System.Collections.Generic;
using System.Activities.Hosting;

namespace System.Activities
{
    public abstract class Activity
    {
    }

    public abstract class CodeActivity : Activity
    {
        protected abstract void Execute(CodeActivityContext context);

        internal void Run(CodeActivityContext context)
        {
            Execute(context);
        }
    }

    public class ActivityContext
    {
        internal List<object> Extensions;

        public T GetExtension<T>() where T : class
        {
            foreach (object extension in Extensions)
            {
                if (extension is T)
                {
                    return (T)extension;
                }
            }
            return null;
        }
    }

    public class CodeActivityContext : ActivityContext
    {
        internal CodeActivityContext()
        {
        }
    }

    public sealed class InArgument<T>
    {
        private T value;

        internal InArgument(T value)
        {
            this.value = value;
        }

        /// <summary>
        /// The context is ignored in this stub and the value given at invoke time is returned,
        /// whereas the real runtime reads the argument from the context.
        /// </summary>
        public T Get(ActivityContext context)
        {
            return value;
        }
    }

    [AttributeUsage(AttributeTargets.Property)]
    public sealed class RequiredArgumentAttribute : Attribute
    {
    }

    public sealed class WorkflowInvoker
    {
        private Activity workflow;

        public WorkflowInvoker(Activity workflow)
        {
            this.workflow = workflow;
            Extensions = new WorkflowInstanceExtensionManager();
        }

        public WorkflowInstanceExtensionManager Extensions { get; private set; }

        /// <summary>
        /// Sets each input on the activity's InArgument property of that name, then runs the
        /// activity with the added extensions. A code activity has no outputs here.
        /// </summary>
        public IDictionary<string, object> Invoke(IDictionary<string, object> inputs)
        {
            foreach (KeyValuePair<string, object> input in inputs)
            {
                var property = workflow.GetType().GetProperty(input.Key);
                if (property == null)
                {
                    throw new ArgumentException("The activity has no argument named " + input.Key);
                }
                property.SetValue(workflow, Activator.CreateInstance(property.PropertyType, Reflection.BindingFlags.Instance | Reflection.BindingFlags.NonPublic, null, new object[] { input.Value }, null));
            }
            var context = new CodeActivityContext();
            context.Extensions = Extensions.Items;
            ((CodeActivity)workflow).Run(context);
            return new Dictionary<string, object>();
        }
    }
}

namespace System.Activities.Hosting
{
    public class WorkflowInstanceExtensionManager
    {
        internal List<object> Items = new List<object>();

        public void Add(object singletonExtension)
        {
            Items.Add(singletonExtension);
        }
    }
}
