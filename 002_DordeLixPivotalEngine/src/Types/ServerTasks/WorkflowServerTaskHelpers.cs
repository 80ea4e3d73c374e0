/*
 * Loads workflow XAML into an Activity and checks the arguments declared on a loaded
 * DynamicActivity, returning them in ordinal order. LoadWorkflowActivity deserializes the XAML
 * with a WorkflowSchemaContext after loading the Pivotal.Core.Activities assembly.
 * GetWorkflowArguments then reads the Ordinal, DisplayName and PivotalType attached properties
 * from each activity property, keyed by a WorkflowArgument type that GetWorkflowArgumentType looks
 * up by name once and caches under a lock. Arguments typed as object get a concrete type through
 * GetFrameworkType, and any malformed argument raises an InvalidOperationException whose message
 * is formatted from a core resource string.
 */
using System;
using System.Activities;
using System.Activities.XamlIntegration;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Reflection;
using System.Xaml;
using DordeLix.Pivotal.Engine.Types.Workflow;

namespace DordeLix.Pivotal.Engine.Types.ServerTasks
{
    using Core = global::Pivotal.Core;

    internal static class WorkflowServerTaskHelpers
    {
        /// <summary>
        /// Object used for locking access to Type fields.
        /// </summary>
        private static object s_typesLock = new object();

        /// <summary>
        /// Using reflection since the Workflows are in Pivotal.Core.Activities and this is in Pivotal.Core.Common.
        /// </summary>
        private static Type s_workflowArgumentType = null;

        /// <summary>
        /// Creates a workflow activity given the workflow Xaml.
        /// </summary>
        /// <param name="workflowXaml">The workflow xaml.</param>
        /// <returns>An Activity loaded from the specified XAML.</returns>
        internal static Activity LoadWorkflowActivity(string workflowXaml)
        {
            // The returned assembly is discarded; the call is made so that types from that
            // assembly can be resolved while the XAML is read.
            Assembly.Load("Pivotal.Core.Activities"); // Ensure assembly is loaded for XAML deserialization
            StringReader stringReader = null;
            try
            {
                stringReader = new StringReader(workflowXaml);
                WorkflowSchemaContext schemaContext = new WorkflowSchemaContext();
#pragma warning disable CA2000
                // CloseInput = true hands the StringReader to the XAML reader, so disposing the
                // XAML reader also closes the string reader.
                XamlXmlReader xamlReader = new XamlXmlReader(stringReader, schemaContext, new XamlXmlReaderSettings { CloseInput = true });
#pragma warning restore CA2000
                // Ownership has passed to xamlReader at this point, so clearing the local keeps
                // the finally block from disposing it a second time. If the XamlXmlReader
                // constructor throws, the local is still set and the finally block disposes it.
                stringReader = null;
                using (xamlReader)
                {
                    // Returning inside the using block disposes the XAML reader, and through
                    // CloseInput the string reader, whether loading succeeds or throws.
                    return ActivityXamlServices.Load(xamlReader);
                }
            }
            finally
            {
                if (stringReader != null)
                {
                    stringReader.Dispose();
                }
            }
        }

        /// <summary>
        /// Given an activity loaded from workflow XAML, gets information about the arguments.
        /// </summary>
        /// <param name="activity">A loaded <see cref="DynamicActivity"/>.</param>
        /// <param name="workflowGroupName">Workflow group name.</param>
        /// <param name="workflowName">Workflow name.</param>
        /// <returns>An  <see cref="IList{T}"/>, where each item is a  <see cref="Tuple{T1, T2, T3, T4}"/> with Item1 being the argument name, Item2 being the argument display name, Item3 being the <see cref="ArgumentDirection"/>, and Item4 being the argument type.</returns>
        /// <exception cref="InvalidOperationException">If the workflow arguments are malformed (identical ordinals, missing display names, etc.).</exception>
        internal static IList<Tuple<string, string, ArgumentDirection, Type>> GetWorkflowArguments(DynamicActivity activity, string workflowGroupName, string workflowName)
        {
            // Keying by ordinal makes Values come back in ascending ordinal order, whatever order
            // activity.Properties uses. SortedList.Add throws on a repeated key, so duplicates are
            // checked explicitly further down to give a specific message.
            SortedList<int, Tuple<string, string, ArgumentDirection, Type>> workflowArguments = new SortedList<int, Tuple<string, string, ArgumentDirection, Type>>();

            // Each identifier pairs the WorkflowArgument type with the name of an attached member
            // as written in the XAML.
            AttachableMemberIdentifier ordinalMemberIdentifier = new AttachableMemberIdentifier(GetWorkflowArgumentType(), "Ordinal");
            AttachableMemberIdentifier pivotalTypeMemberIdentifier = new AttachableMemberIdentifier(GetWorkflowArgumentType(), "PivotalType");
            AttachableMemberIdentifier displayNameMemberIdentifier = new AttachableMemberIdentifier(GetWorkflowArgumentType(), "DisplayName");

            HashSet<string> usedDisplayNames = new HashSet<string>();

            foreach (DynamicActivityProperty dynamicActivityProperty in activity.Properties)
            {
                ArgumentDirection direction;
                // Direction follows the property's base class: a property of type
                // InArgument<string> subclasses InArgument and becomes In. A property type that
                // derives from none of the three argument classes is rejected.
                if (dynamicActivityProperty.Type.IsSubclassOf(typeof(InArgument)))
                {
                    direction = ArgumentDirection.In;
                }
                else if (dynamicActivityProperty.Type.IsSubclassOf(typeof(OutArgument)))
                {
                    direction = ArgumentDirection.Out;
                }
                else if (dynamicActivityProperty.Type.IsSubclassOf(typeof(InOutArgument)))
                {
                    direction = ArgumentDirection.InOut;
                }
                else
                {
                    throw new InvalidOperationException(string.Format(CultureInfo.InvariantCulture, Core.CoreResource.WorkflowInvalidArgumentDirection, workflowName, workflowGroupName));
                }

                int ordinal = 0;
                // Fails when no Ordinal value is attached to the property, naming the offending
                // argument in the message.
                if (!AttachablePropertyServices.TryGetProperty(dynamicActivityProperty, ordinalMemberIdentifier, out ordinal))
                {
                    throw new InvalidOperationException(string.Format(CultureInfo.InvariantCulture, Core.CoreResource.WorkflowArgumentMissingOrdinal, workflowName, workflowGroupName, dynamicActivityProperty.Name));
                }

                // The message names both the argument already holding this ordinal and the new
                // one.
                if (workflowArguments.ContainsKey(ordinal))
                {
                    string argumentWithSameOrdinal = workflowArguments[ordinal].Item1;
                    throw new InvalidOperationException(string.Format(CultureInfo.InvariantCulture, Core.CoreResource.WorkflowIdenticalArgumentOrdinals, workflowName, workflowGroupName, argumentWithSameOrdinal, dynamicActivityProperty.Name));
                }

                string displayName;
                if (!AttachablePropertyServices.TryGetProperty(dynamicActivityProperty, displayNameMemberIdentifier, out displayName))
                {
                    throw new InvalidOperationException(string.Format(CultureInfo.InvariantCulture, Core.CoreResource.WorkflowArgumentMissingDisplayName, workflowName, workflowGroupName, dynamicActivityProperty.Name));
                }

                // Rejects leading or trailing whitespace: " Amount" differs from its trimmed form
                // "Amount" and throws, while inner spaces such as "Total Amount" pass.
                if (displayName.Trim() != displayName)
                {
                    throw new InvalidOperationException(string.Format(CultureInfo.InvariantCulture, Core.CoreResource.WorkflowArgumentDisplayNameWhiteSpace, workflowName, workflowGroupName, displayName));
                }

                // The set uses the default string comparer, which is case-sensitive, so "Amount"
                // and "amount" count as different display names.
                if (usedDisplayNames.Contains(displayName))
                {
                    throw new InvalidOperationException(string.Format(CultureInfo.InvariantCulture, Core.CoreResource.WorkflowArgumentDuplicateDisplayName, workflowName, workflowGroupName, dynamicActivityProperty.Name));
                }

                usedDisplayNames.Add(displayName);

                // The first generic argument is the T of InArgument<T>, OutArgument<T> or
                // InOutArgument<T>. Only when T is object is the PivotalType attached property
                // consulted to find a concrete type.
                Type argumentType = dynamicActivityProperty.Type.GetGenericArguments()[0];
                if (argumentType == typeof(object))
                {
                    BaseType pivotalBaseType;
                    bool hasBaseType = AttachablePropertyServices.TryGetProperty(dynamicActivityProperty, pivotalTypeMemberIdentifier, out pivotalBaseType);
                    if (hasBaseType)
                    {
                        argumentType = GetFrameworkType(pivotalBaseType);
                    }

                    // One check covers both failures: PivotalType is not attached, or it is
                    // attached but GetFrameworkType has no mapping for it and returned null.
                    if (!hasBaseType || argumentType == null)
                    {
                        throw new InvalidOperationException(string.Format(CultureInfo.InvariantCulture, Core.CoreResource.WorkflowIncorrectArgumentType, workflowName, workflowGroupName, dynamicActivityProperty.Name));
                    }
                }

                workflowArguments.Add(ordinal, new Tuple<string, string, ArgumentDirection, Type>(dynamicActivityProperty.Name, displayName, direction, argumentType));
            }

            // Keys are sorted and unique, so a first key of 1 together with a last key equal to
            // the count means the ordinals are exactly 1..n. For example, {2,3} fails the first
            // check, and {1,2,4} has count 3 but last key 4, so it fails the gap check.
            IList<int> ordinals = workflowArguments.Keys;
            // An activity with no properties passes both checks and yields an empty list.
            if (ordinals.Count > 0)
            {
                if (ordinals[0] != 1)
                {
                    throw new InvalidOperationException(string.Format(CultureInfo.InvariantCulture, Core.CoreResource.WorkflowIncorrectFirstArgumentOrdinal, workflowName, workflowGroupName));
                }

                if (ordinals[ordinals.Count - 1] != ordinals.Count)
                {
                    throw new InvalidOperationException(string.Format(CultureInfo.InvariantCulture, Core.CoreResource.WorkflowArgumentOrdinalGap, workflowName, workflowGroupName));
                }
            }

            // Index i of the returned list holds the argument with ordinal i + 1.
            return workflowArguments.Values;
        }

        /// <summary>
        /// Gets the WorkflowArgument type from the Pivotal.Core.Activities assembly.
        /// </summary>
        /// <returns>The WorkflowArgument type.</returns>
        private static Type GetWorkflowArgumentType()
        {
            // The lock makes the first caller perform the lookup and cache it, while later callers
            // read the cached type. GetWorkflowArguments enters it three times per call.
            lock (s_typesLock)
            {
                if (s_workflowArgumentType == null)
                {
                    Assembly activitiesAssembly = Assembly.Load("Pivotal.Core.Activities");
                    // Passing true makes GetType throw instead of returning null when the type is
                    // absent, so a failed lookup never leaves a null in the cache, and the next
                    // call retries.
                    s_workflowArgumentType = activitiesAssembly.GetType("DordeLix.Pivotal.Engine.Activities.Server.WorkflowArgument", true);
                }

                return s_workflowArgumentType;
            }
        }

        /// <summary>
        /// Gets the underlying Framework equivalent of a <see cref="BaseType"/>.
        /// </summary>
        /// <param name="type">The <see cref="BaseType"/>.</param>
        /// <returns>The underlying Framework type, or null if the <see cref="BaseType"/> has none.</returns>
        private static Type GetFrameworkType(BaseType type)
        {
            // Several BaseType values share a target: Char and Text map to String, Currency and
            // Number to double, and Date, DateTime and Timestamp to DateTime.
            switch (type)
            {
                case BaseType.Binary:
                    return typeof(byte[]);
                case BaseType.Boolean:
                    return typeof(bool);
                case BaseType.Char:
                case BaseType.Text:
                    return typeof(String);
                case BaseType.Currency:
                case BaseType.Number:
                    return typeof(double);
                case BaseType.Date:
                case BaseType.DateTime:
                    return typeof(DateTime);
                case BaseType.Id:
                    return typeof(Id);
                case BaseType.Integer:
                    return typeof(int);
                case BaseType.Timestamp:
                    return typeof(DateTime);
                // Any value not listed above returns null, which GetWorkflowArguments reports as
                // an incorrect argument type.
                default:
                    return null;
            }
        }
    }
}
