/*
 * Reads a Revit element's family name, type name and length-like parameters into a snapshot, and
 * applies renames, type duplication and new sizes in one transaction. FamilyEditor.Read builds an
 * ElementSnapshot of DimensionRow entries. The caller sends edited texts back in a RenameRequest:
 * Run parses and checks them, Apply validates the names and opens the transaction, and Change
 * makes the edits inside it. Each outcome comes back as a RenameResult holding an error message or
 * null, the name of a rejected size, and a freshly read snapshot. The wrapped element and document
 * are kept for the editor's lifetime, and Type is looked up again on each access, so it follows
 * any type change made during the edit.
 */
using Autodesk.Revit.DB;
using Autodesk.Revit.Exceptions;
using RenameFamily.Core;
using ApplicationException = Autodesk.Revit.Exceptions.ApplicationException;

namespace RenameFamily
{
    /// <summary>
    /// One row of the size table: a parameter name, its scope ("Instance" or "Type"), its value
    /// formatted in the document's units, the spec used to parse edits back, and whether the user
    /// may edit it.
    /// </summary>
    internal sealed class DimensionRow
    {
        public DimensionRow(string name, string scope, string value, ForgeTypeId spec, bool editable,
            bool isThickness = false)
        {
            Name = name;
            Scope = scope;
            Value = value;
            Spec = spec;
            Editable = editable;
            IsThickness = isThickness;
        }

        /// <summary>
        /// True only for the synthetic total-thickness row built from a compound structure; Run
        /// sends its value to SetThickness instead of setting a parameter.
        /// </summary>
        public bool IsThickness { get; }

        public string Name { get; }
        public string Scope { get; }
        public string Value { get; }
        public ForgeTypeId Spec { get; }
        public bool Editable { get; }
    }

    /// <summary>
    /// Immutable picture of the element as last read: its names, whether the family may be renamed
    /// (only for family instances), whether the type can be duplicated, and its size rows.
    /// </summary>
    internal sealed class ElementSnapshot
    {
        public ElementSnapshot(string familyName, string typeName, bool canRenameFamily, bool canDuplicate,
            List<DimensionRow> dimensions)
        {
            FamilyName = familyName;
            TypeName = typeName;
            CanRenameFamily = canRenameFamily;
            CanDuplicate = canDuplicate;
            Dimensions = dimensions;
        }

        public string FamilyName { get; }
        public string TypeName { get; }
        public bool CanRenameFamily { get; }
        public bool CanDuplicate { get; }
        public List<DimensionRow> Dimensions { get; }

        /// <summary>
        /// One text line per field: family, type, then each row as name, tab, value, scope and
        /// editable flag, so two snapshots with equal rows in the same order give equal strings.
        /// </summary>
        public string Signature =>
            string.Join("\n", new[] { FamilyName, TypeName }.Concat(
                Dimensions.Select(row => row.Name + "\t" + row.Value + " | " + row.Scope + " | " + row.Editable)));
    }

    /// <summary>
    /// Edits gathered from the window: new names (an empty name is not applied), pairs of size row
    /// and entered text, and whether to duplicate the type instead of renaming it.
    /// </summary>
    internal sealed class RenameRequest
    {
        public RenameRequest(string newFamilyName, string newTypeName,
            IList<(DimensionRow Row, string Text)> sizes, bool duplicate)
        {
            NewFamilyName = newFamilyName;
            NewTypeName = newTypeName;
            Sizes = sizes;
            Duplicate = duplicate;
        }

        public string NewFamilyName { get; }
        public string NewTypeName { get; }
        public bool Duplicate { get; }
        public IList<(DimensionRow Row, string Text)> Sizes { get; }
    }

    /// <summary>
    /// Outcome of a run: Error is null on success, InvalidSize names the size row whose text was
    /// rejected, and Snapshot is the element re-read afterwards, or null when the element is gone.
    /// </summary>
    internal sealed class RenameResult
    {
        public RenameResult(string error, string invalidSize, ElementSnapshot snapshot)
        {
            Error = error;
            InvalidSize = invalidSize;
            Snapshot = snapshot;
        }

        public string Error { get; }
        public string InvalidSize { get; }
        public ElementSnapshot Snapshot { get; }
    }

    internal sealed class FamilyEditor
    {
        public const string NothingToChange =
            "Enter a new name or a new size first.";

        public const string ElementGone = "This element no longer exists. Close this window and run the command again.";

        private const string Title = "Rename Family";

        private readonly Document document;
        private readonly Element element;
        private readonly Units units;

        /// <summary>
        /// Caches the element's document and its unit settings, which are used both to format
        /// values and to parse typed text.
        /// </summary>
        public FamilyEditor(Element element)
        {
            this.element = element;
            document = element.Document;
            units = document.GetUnits();
        }

        /// <summary>
        /// True when the element's type id resolves to an ElementType; a failed lookup yields null
        /// and so false.
        /// </summary>
        public static bool HasType(Element element)
        {
            return element.Document.GetElement(element.GetTypeId()) is ElementType;
        }

        /// <summary>
        /// Looked up from the element on every access, so after Change switches the element to a
        /// duplicated type, later reads return the new type.
        /// </summary>
        private ElementType Type => (ElementType)document.GetElement(element.GetTypeId());

        /// <summary>
        /// Null for any element that is not a family instance; this decides whether the family name
        /// can be changed.
        /// </summary>
        private Autodesk.Revit.DB.Family Family => (element as FamilyInstance)?.Symbol?.Family;

        /// <summary>
        /// Returns null once the element has been deleted, otherwise a fresh snapshot built from
        /// the current type and parameters.
        /// </summary>
        public ElementSnapshot Read()
        {
            if (!element.IsValidObject)
            {
                return null;
            }

            var type = Type;
            return new ElementSnapshot(type.FamilyName, type.Name, Family != null, type.CanBeCopied, Dimensions());
        }

        /// <summary>
        /// Checks every entered size before changing anything, then applies the request and always
        /// re-reads the snapshot so the window shows the model as it now is. A null request makes
        /// no edit and only returns a fresh snapshot.
        /// </summary>
        public RenameResult Run(RenameRequest request)
        {
            if (!element.IsValidObject)
            {
                return new RenameResult(ElementGone, null, null);
            }

            if (request == null)
            {
                return new RenameResult(null, null, Read());
            }

            var sizes = new Dictionary<string, double>();
            double? thickness = null;
            foreach (var (row, text) in request.Sizes)
            {
                // Text that does not parse becomes null, and parsed values are in Revit's internal
                // units, so the check sees either a number or a missing value.
                double? feet = UnitFormatUtils.TryParse(units, row.Spec, text, out var value) ? value : null;
                var problem = DimensionRules.Check(row.Name, feet);
                if (problem != null)
                {
                    // The first rejected size stops the run with nothing changed, and its row name
                    // lets the window point at the bad field.
                    return new RenameResult(problem, row.Name, Read());
                }

                // The thickness row is kept apart because it is applied by resizing a structure
                // layer, not by setting a parameter.
                if (row.IsThickness)
                {
                    thickness = feet;
                }
                else
                {
                    // Keyed by parameter name, so two rows with the same name leave only the later
                    // value.
                    sizes[row.Name] = feet!.Value;
                }
            }

            string error;
            // Revit API exceptions escaping Apply become the returned error text instead of
            // propagating to the event handler.
            try
            {
                error = Apply(request, sizes, thickness);
            }
            catch (ApplicationException exception)
            {
                error = exception.Message;
            }

            return new RenameResult(error, null, Read());
        }

        /// <summary>
        /// Builds the size rows, with a thickness row first when the type has a layered structure.
        /// In that case, rows that DimensionRules reports as repeating the total thickness are left
        /// out, so the same width is not shown twice. A parameter row is editable only when
        /// DimensionRules marks its name as a priority and Revit does not report it as read-only.
        /// </summary>
        private List<DimensionRow> Dimensions()
        {
            var thickness = ThicknessRow();
            var dimensions = Parameters().Select(entry =>
            {
                var parameter = entry.Parameter;
                var name = parameter.Definition.Name;
                var spec = parameter.Definition.GetDataType();
                return new DimensionRow(name, entry.Scope, UnitFormatUtils.Format(units, spec, parameter.AsDouble(),
                    false), spec, DimensionRules.IsPriority(name) && !parameter.IsReadOnly);
            });
            if (thickness == null)
            {
                return dimensions.ToList();
            }

            return new[] { thickness }
                .Concat(dimensions.Where(row => !DimensionRules.RepeatsTotalThickness(row.Name))).ToList();
        }

        /// <summary>
        /// Returns null when the type has no compound structure or no layers. Otherwise the value
        /// is the structure's total width. The row is editable only if the structure is vertically
        /// homogeneous and a structure layer is found to absorb the change.
        /// </summary>
        private DimensionRow ThicknessRow()
        {
            var structure = (Type as HostObjAttributes)?.GetCompoundStructure();
            if (structure == null || structure.LayerCount == 0)
            {
                return null;
            }

            return new DimensionRow("Total Thickness", "Type",
                UnitFormatUtils.Format(units, SpecTypeId.Length, structure.GetWidth(), false), SpecTypeId.Length,
                structure.IsVerticallyHomogeneous() && StructureLayer(structure) != null, true);
        }

        /// <summary>
        /// Passes each layer as a pair (whether its function is Structure, its width) and gets back
        /// the index of the layer chosen to resize, or null.
        /// </summary>
        private static int? StructureLayer(CompoundStructure structure)
        {
            return DimensionRules.StructureLayer(structure.GetLayers().Select(layer => (
                layer.Function == MaterialFunctionAssignment.Structure, layer.Width)).ToList());
        }

        /// <summary>
        /// Gathers dimension parameters from the instance and then from its type, tags each with
        /// its scope, and stably puts writable ones before read-only ones. Instance rows therefore
        /// stay ahead of type rows within each group before the list goes to DimensionRules.Sort,
        /// keyed by parameter name.
        /// </summary>
        private List<(Parameter Parameter, string Scope)> Parameters()
        {
            return DimensionRules.Sort(element.Parameters.Cast<Parameter>().Where(IsDimension)
                .Select(p => (p, "Instance"))
                .Concat(Type.Parameters.Cast<Parameter>().Where(IsDimension)
                    .Select(p => (p, "Type")))
                .OrderBy(entry => entry.Item1.IsReadOnly),
                entry => entry.Item1.Definition.Name);
        }

        /// <summary>
        /// Accepts only double-valued parameters outside the analytical, constraint and
        /// geometry-positioning groups. Their spec must be length, area or volume, or any spec
        /// whose id contains "length" in any case.
        /// </summary>
        private static bool IsDimension(Parameter parameter)
        {
            if (parameter?.Definition == null || parameter.StorageType != StorageType.Double)
            {
                return false;
            }

            var group = parameter.Definition.GetGroupTypeId();
            if (group == GroupTypeId.AnalyticalProperties ||
                group == GroupTypeId.Constraints ||
                group == GroupTypeId.GeometryPositioning)
            {
                return false;
            }

            var spec = parameter.Definition.GetDataType();
            return spec == SpecTypeId.Length || spec == SpecTypeId.Area || spec == SpecTypeId.Volume ||
                   spec.TypeId.IndexOf("length", StringComparison.OrdinalIgnoreCase) >= 0;
        }

        /// <summary>
        /// Validates the request in a fixed order and returns the first problem as text before any
        /// transaction opens. Only then does it edit inside one transaction, which is rolled back
        /// as a whole on any failure. Returns null on success.
        /// </summary>
        private string Apply(RenameRequest request, IDictionary<string, double> sizes, double? thickness)
        {
            var newFamilyName = request.NewFamilyName;
            var newTypeName = request.NewTypeName;
            var duplicate = request.Duplicate;
            var family = Family;
            // The family is renamed only for family instances given a new, different name. A type
            // rename is skipped when duplicating, because the new name then goes to the copy.
            var renameFamily = family != null && newFamilyName.Length > 0 && newFamilyName != family.Name;
            var renameType = !duplicate && newTypeName.Length > 0 && newTypeName != Type.Name;
            // With nothing requested the user gets NothingToChange; duplicating alone still counts
            // as a change.
            if (!duplicate && !renameFamily && !renameType && sizes.Count == 0 && !thickness.HasValue)
            {
                return NothingToChange;
            }

            if (duplicate && !Type.CanBeCopied)
            {
                return "This type cannot be duplicated.";
            }

            // Duplicating with no name asks DimensionRules for a name derived from the current
            // type name and its siblings' names.
            if (duplicate && newTypeName.Length == 0)
            {
                newTypeName = DimensionRules.NextTypeName(Type.Name, OtherTypeNames());
            }

            // Only names that will actually be applied are validated; the others are null and
            // skipped.
            foreach (var name in new[] { renameFamily ? newFamilyName : null, renameType || duplicate ? newTypeName : null })
            {
                if (name != null && !NamingUtils.IsValidName(name))
                {
                    return "\"" + name + "\" is not a valid name.";
                }
            }

            if (renameFamily && DimensionRules.IsNameTaken(newFamilyName, OtherFamilyNames(family)))
            {
                return "A family named \"" + newFamilyName + "\" already exists. Choose another family name.";
            }

            // For a rename the current type's own name is excluded from the clash check. For a
            // duplicate it is added back, because the copy sits beside the original.
            if ((renameType && DimensionRules.IsNameTaken(newTypeName, OtherTypeNames())) ||
                (duplicate && DimensionRules.IsNameTaken(newTypeName, OtherTypeNames().Concat(new[] { Type.Name }))))
            {
                return "A type named \"" + newTypeName + "\" already exists. Choose another type name.";
            }

            // The preprocessor collects error messages and suppresses warnings, and clearing after
            // rollback discards the failures instead of showing them.
            var failures = new QuietFailures();
            using (var transaction = new Transaction(document, Title))
            {
                var options = transaction.GetFailureHandlingOptions();
                options.SetFailuresPreprocessor(failures);
                options.SetClearAfterRollback(true);
                transaction.SetFailureHandlingOptions(options);
                transaction.Start();
                // The family is passed only when it is to be renamed, which is how Change knows
                // whether to touch it.
                var failure = Change(renameFamily ? family : null, newFamilyName, renameType, duplicate, newTypeName,
                    sizes, thickness);
                if (failure != null)
                {
                    transaction.RollBack();
                    return failure;
                }

                // Commit can still fail when the preprocessor rolled back on errors; up to three
                // distinct recorded messages are included in the text.
                if (transaction.Commit() != TransactionStatus.Committed)
                {
                    return "Revit would not apply these changes. " + (failures.Errors.Count > 0
                        ? "Reported: " + string.Join("; ", failures.Errors.Distinct().Take(3))
                        : "No details were reported by Revit.");
                }
            }

            return null;
        }

        private IEnumerable<string> OtherFamilyNames(Autodesk.Revit.DB.Family family)
        {
            return new FilteredElementCollector(document).OfClass(typeof(Autodesk.Revit.DB.Family))
                .Where(other => other.Id != family.Id).Select(other => other.Name);
        }

        /// <summary>
        /// Sibling type names, excluding the current type. For a family instance these are the
        /// other symbols of its family; otherwise they are types of the same runtime class and
        /// family name.
        /// </summary>
        private IEnumerable<string> OtherTypeNames()
        {
            var type = Type;
            var family = Family;
            if (family != null)
            {
                return family.GetFamilySymbolIds().Where(id => id != type.Id)
                    .Select(id => document.GetElement(id).Name);
            }

            return new FilteredElementCollector(document).OfClass(typeof(ElementType)).Cast<ElementType>()
                .Where(other => other.Id != type.Id && other.GetType() == type.GetType() &&
                                other.FamilyName == type.FamilyName).Select(other => other.Name);
        }

        /// <summary>
        /// Applies edits in order: family name, type name, duplication with a switch to the copy,
        /// thickness, then sizes. Because Type is re-read, thickness and type parameters after a
        /// duplication go to the new type and the original stays unchanged. The first failure is
        /// returned as text, and the caller rolls everything back.
        /// </summary>
        private string Change(Autodesk.Revit.DB.Family family, string newFamilyName, bool renameType, bool duplicate,
            string newTypeName, IDictionary<string, double> sizes, double? thickness)
        {
            if (family != null)
            {
                try
                {
                    family.Name = newFamilyName;
                }
                catch (ApplicationException exception)
                {
                    return "Could not rename the family to \"" + newFamilyName + "\": " + exception.Message;
                }
            }

            if (renameType)
            {
                try
                {
                    Type.Name = newTypeName;
                }
                catch (ApplicationException exception)
                {
                    return "Could not rename the type to \"" + newTypeName + "\": " + exception.Message;
                }
            }

            if (duplicate)
            {
                try
                {
                    var id = Type.Duplicate(newTypeName).Id;
                    // The copy is checked before the element is switched, since an element may not
                    // accept every type of its family.
                    if (!element.IsValidType(id))
                    {
                        return "Revit cannot place this element with the duplicated type.";
                    }

                    element.ChangeTypeId(id);
                }
                catch (ApplicationException exception)
                {
                    return "Could not create the new type: " + exception.Message;
                }
            }

            if (thickness.HasValue)
            {
                var failure = SetThickness(thickness.Value);
                if (failure != null)
                {
                    return failure;
                }
            }

            // Read again after the steps above, so type parameters come from the element's current
            // type.
            var parameters = Parameters();
            foreach (var size in sizes)
            {
                try
                {
                    // A false return from Set is reported as a failure, just like an exception.
                    if (!parameters.First(entry => entry.Parameter.Definition.Name == size.Key).Parameter.Set(
                            size.Value))
                    {
                        return size.Key + " could not be set on this element.";
                    }
                }
                catch (ApplicationException exception)
                {
                    return size.Key + " could not be set: " + exception.Message;
                }
            }

            return null;
        }

        /// <summary>
        /// Changes the overall width by resizing the single layer that StructureLayer picks,
        /// leaving the other layers as they are.
        /// </summary>
        private string SetThickness(double thickness)
        {
            try
            {
                var attributes = (HostObjAttributes)Type;
                var structure = attributes.GetCompoundStructure();
                var layer = StructureLayer(structure);
                if (layer == null)
                {
                    return "Wall thickness cannot be changed on this type.";
                }

                // DimensionRules computes the layer width that gives the requested total from the
                // layer's current width and the current total.
                var width = DimensionRules.NewLayerWidth(structure.GetLayerWidth(layer.Value), structure.GetWidth(),
                    thickness);
                if (width < CompoundStructure.GetMinimumLayerThickness())
                {
                    // Example: a 200 mm wall whose chosen layer is 150 mm has 50 mm in other
                    // layers, so the message names 50 mm as the least thickness allowed.
                    var fixedThickness = UnitFormatUtils.Format(units, SpecTypeId.Length,
                        structure.GetWidth() - structure.GetLayerWidth(layer.Value), false);
                    return "Wall thickness cannot be less than " + fixedThickness + " because of its other layers.";
                }

                structure.SetLayerWidth(layer.Value, width);
                // The edited structure only takes effect once written back to the type.
                attributes.SetCompoundStructure(structure);
                return null;
            }
            catch (ApplicationException exception)
            {
                return "Could not change the thickness: " + exception.Message;
            }
        }

        /// <summary>
        /// Collects failures silently: any failure above warning severity is recorded and forces a
        /// rollback, while a transaction with only warnings has them deleted and proceeds.
        /// </summary>
        private sealed class QuietFailures : IFailuresPreprocessor
        {
            public List<string> Errors { get; } = new List<string>();

            public FailureProcessingResult PreprocessFailures(FailuresAccessor failuresAccessor)
            {
                var errors = failuresAccessor.GetFailureMessages()
                    .Where(failure => failure.GetSeverity() != FailureSeverity.Warning)
                    .Select(failure => failure.GetDescriptionText()).ToList();
                if (errors.Count > 0)
                {
                    Errors.AddRange(errors);
                    return FailureProcessingResult.ProceedWithRollBack;
                }

                failuresAccessor.DeleteAllWarnings();
                return FailureProcessingResult.Continue;
            }
        }
    }
}
