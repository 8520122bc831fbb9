/*
 * Decides what bind_shared_parameters does with one provenance parameter: create it, bind an
 * unbound existing one, widen an instance binding to the missing categories, leave it, or refuse a
 * type binding. Also gives the text of an empty shared-parameter file.
 */
using System.Collections.Generic;
using System.Linq;

#nullable disable
namespace RevitMCPCommandSet.Utils
{
    /// <summary>What to do with one shared parameter.</summary>
    public enum BindAction { NoChange, Create, BindExisting, Widen, Conflict }

    /// <summary>How an existing parameter is bound in the project.</summary>
    public enum ExistingBindingKind { None, InstanceBinding, TypeBinding }

    /// <summary>The action, the required categories not yet bound, and the categories the binding ends with.</summary>
    public sealed class BindDecision
    {
        public BindAction Action { get; set; }
        public List<long> MissingCategoryIds { get; set; } = new List<long>();
        public List<long> MergedCategoryIds { get; set; } = new List<long>();
    }

    public static class SharedParameterBindingRules
    {
        /// <summary>
        /// A missing parameter is created; an unbound one is bound; a type binding is a conflict;
        /// an instance binding is widened by the missing categories, keeping those it has.
        /// </summary>
        public static BindDecision Decide(bool exists, ExistingBindingKind kind,
            IEnumerable<long> existingIds, IEnumerable<long> requiredIds)
        {
            var have = (existingIds ?? Enumerable.Empty<long>()).Distinct().ToList();
            var need = (requiredIds ?? Enumerable.Empty<long>()).Distinct().ToList();
            var d = new BindDecision();
            if (exists && kind == ExistingBindingKind.TypeBinding)
            {
                d.Action = BindAction.Conflict;
                d.MergedCategoryIds = have;
                return d;
            }
            if (!exists || kind == ExistingBindingKind.None)
            {
                d.Action = exists ? BindAction.BindExisting : BindAction.Create;
                d.MissingCategoryIds = need;
                d.MergedCategoryIds = need;
                return d;
            }
            d.MissingCategoryIds = need.Where(id => !have.Contains(id)).ToList();
            d.MergedCategoryIds = have.Concat(d.MissingCategoryIds).ToList();
            d.Action = d.MissingCategoryIds.Count == 0 ? BindAction.NoChange : BindAction.Widen;
            return d;
        }

        /// <summary>A shared-parameter file with its header lines and no groups or parameters.</summary>
        public static string EmptySharedParameterFileText()
        {
            return "# This is a Revit shared parameter file.\r\n"
                 + "# Do not edit manually.\r\n"
                 + "*META\tVERSION\tMINVERSION\r\n"
                 + "META\t2\t1\r\n"
                 + "*GROUP\tID\tNAME\r\n"
                 + "*PARAM\tGUID\tNAME\tDATATYPE\tDATACATEGORY\tGROUP\tVISIBLE\tDESCRIPTION\tUSERMODIFIABLE\tHIDEWHENNOVALUE\r\n";
        }
    }
}
