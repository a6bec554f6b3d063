// Replacement of the few Workflow Foundation members that the workflow steps call: .NET 10 has no
// System.Activities. It is not Workflow Foundation; WorkflowInvoker.Invoke is the one entry the
// CRM host stand-in uses to run a step.
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace System.Activities
{
    public abstract class CodeActivity
    {
        protected abstract void Execute(CodeActivityContext context);

        internal void Run(CodeActivityContext context)
        {
            Execute(context);
        }
    }

    public sealed class CodeActivityContext
    {
        internal readonly Dictionary<object, object> Values = new Dictionary<object, object>();
        private readonly IEnumerable<object> extensions;

        internal CodeActivityContext(IEnumerable<object> extensions)
        {
            this.extensions = extensions;
        }

        public T GetExtension<T>() where T : class
        {
            return extensions.OfType<T>().FirstOrDefault();
        }
    }

    public sealed class InArgument<T>
    {
        public T Get(CodeActivityContext context)
        {
            object value;
            return context.Values.TryGetValue(this, out value) ? (T)value : default(T);
        }
    }

    public sealed class OutArgument<T>
    {
        public void Set(CodeActivityContext context, T value)
        {
            context.Values[this] = value;
        }
    }

    public static class WorkflowInvoker
    {
        /// <summary>
        /// Binds the step's InArgument/OutArgument properties by name to the inputs, runs Execute
        /// with the given extensions and returns the outputs that the step set, by name.
        /// </summary>
        public static IDictionary<string, object> Invoke(CodeActivity activity, IDictionary<string, object> inputs, params object[] extensions)
        {
            var context = new CodeActivityContext(extensions);
            var outputs = new List<KeyValuePair<string, object>>();
            foreach (PropertyInfo property in activity.GetType().GetProperties())
            {
                Type type = property.PropertyType;
                if (!type.IsGenericType) continue;
                Type definition = type.GetGenericTypeDefinition();
                if (definition != typeof(InArgument<>) && definition != typeof(OutArgument<>)) continue;
                object argument = Activator.CreateInstance(type);
                property.SetValue(activity, argument);
                object value;
                if (definition == typeof(InArgument<>) && inputs != null && inputs.TryGetValue(property.Name, out value))
                    context.Values[argument] = value;
                else if (definition == typeof(OutArgument<>))
                    outputs.Add(new KeyValuePair<string, object>(property.Name, argument));
            }
            activity.Run(context);
            var result = new Dictionary<string, object>();
            foreach (var output in outputs)
            {
                object value;
                if (context.Values.TryGetValue(output.Value, out value)) result[output.Key] = value;
            }
            return result;
        }
    }
}
