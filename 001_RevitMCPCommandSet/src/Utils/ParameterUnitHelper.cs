/*
 * Plans, performs and proves writes and copies of element parameter values, and records every
 * outcome in a FidelityLedger. A request runs in order: ResolveParameter finds one parameter on
 * the element or else on its type. Plan then checks it and converts the value to internal units
 * without touching the model. Execute calls Parameter.Set inside the caller's transaction and
 * collects each success into a ParameterWriteSet, and Verify regenerates the document and reads
 * each collected value back. CopyValue and VerifyCopies follow the same pattern for copies, using
 * a PendingCopy queue. Each refusal adds both a coded flag and an applied:false row, so every
 * requested pair ends with a row that RequireRows can check.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Reflection;
using Autodesk.Revit.DB;
using Newtonsoft.Json.Linq;

namespace RevitMCPCommandSet.Utils
{
    /// <summary>
    /// Unit handling for parameter writes.<para/>
    ///
    /// <see cref="Parameter.Set(double)"/> always takes internal units (decimal feet for a
    /// length), so a declared unit is resolved against the <c>UnitTypeId</c> members by
    /// reflection (case-insensitively, through <c>ParameterWritePolicy.UnitMemberName</c>) or
    /// as an explicit unit TypeId, and anything that does not resolve is refused rather than
    /// guessed.<para/>
    ///
    /// Refusal codes raised through here: <c>TYPE_PARAMETER_FALLBACK</c>,
    /// <c>PARAM_READ_ONLY</c>, <c>UNIT_INVALID_FOR_SPEC</c>, <c>SET_RETURNED_FALSE</c>,
    /// <c>READBACK_MISMATCH</c> and the unit refusals decided by <c>ParameterWritePolicy</c>.
    /// </summary>
    public static class ParameterUnitHelper
    {
        /// <summary>
        /// Whether a definition holds a length, judged from its DATA TYPE, never its name and
        /// never its display unit (<c>"millimeters"</c> is also the ordinary display unit of
        /// plain counts and ratios). Detection is delegated to Revit's own classification
        /// (<see cref="UnitUtils.IsMeasurableSpec(ForgeTypeId)"/> /
        /// <see cref="UnitUtils.IsValidUnit(ForgeTypeId, ForgeTypeId)"/>), never to a hand
        /// maintained list of parameter names, so it holds for any API version and any
        /// project-defined parameter.
        /// </summary>
        public static LengthKind DetectLength(Parameter param, out string typeDescription)
        {
            // A missing parameter or definition gives Unknown with a readable description instead
            // of throwing, so the caller can report why no classification was made.
            if (param?.Definition == null)
            {
                typeDescription = "(no Definition available)";
                return LengthKind.Unknown;
            }

            // Any exception while the data type is read is caught and turned into Unknown, and its
            // message is kept in the out description.
            try
            {
                ForgeTypeId spec = param.Definition.GetDataType();
                if (spec == null || string.IsNullOrEmpty(spec.TypeId))
                {
                    typeDescription = "(GetDataType returned an empty ForgeTypeId)";
                    return LengthKind.Unknown;
                }

                typeDescription = spec.TypeId;
                // Only the Length outcome of MeasureOfSpec counts here. Area, volume, flow,
                // velocity and non-measurable specs all report NotLength, with the spec's TypeId
                // as the description.
                return MeasureOfSpec(spec) == MeasureKind.Length ? LengthKind.Length : LengthKind.NotLength;
            }
            catch (Exception ex)
            {
                typeDescription = "(type detection threw: " + ex.Message + ")";
                return LengthKind.Unknown;
            }
        }

        /// <summary>1 mm = 1/304.8 ft.</summary>
        public static double MillimetersToFeet(this double mm) => UnitUtils.ConvertToInternalUnits(mm, UnitTypeId.Millimeters);

        /// <summary>
        /// This is the inverse of MillimetersToFeet: an internal value of 1.0 foot converts to
        /// 304.8 mm. It is the conversion used for every length row in this helper.
        /// </summary>
        public static double FeetToMillimeters(this double feet) => UnitUtils.ConvertFromInternalUnits(feet, UnitTypeId.Millimeters);

        /// <summary>
        /// Converts from the internal square feet. For example, 10.7639 square feet gives about 1.0
        /// square metre.
        /// </summary>
        public static double SquareFeetToSquareMeters(double squareFeet) => UnitUtils.ConvertFromInternalUnits(squareFeet, UnitTypeId.SquareMeters);

        /// <summary>
        /// Converts from the internal cubic feet. For example, 35.3147 cubic feet gives about 1.0
        /// cubic metre.
        /// </summary>
        public static double CubicFeetToCubicMeters(double cubicFeet) => UnitUtils.ConvertFromInternalUnits(cubicFeet, UnitTypeId.CubicMeters);

        public static double CubicFeetPerSecondToLitersPerSecond(double cubicFeetPerSecond) => UnitUtils.ConvertFromInternalUnits(cubicFeetPerSecond, UnitTypeId.LitersPerSecond);

        public static double FeetPerSecondToMetersPerSecond(double feetPerSecond) => UnitUtils.ConvertFromInternalUnits(feetPerSecond, UnitTypeId.MetersPerSecond);

        /// <summary>
        /// Classifies a parameter's DATA TYPE against Revit's own measure registry - never its
        /// name and never its display unit, which says nothing about the quantity
        /// (`millimeters` is also the ordinary display unit of plain counts and ratios).
        /// </summary>
        public static MeasureKind DetectMeasure(Parameter param)
        {
            // This uses the same guards as DetectLength but gives no description. A missing
            // definition, an empty spec or any exception all map to Unknown, which CopyValue
            // treats as not a length.
            if (param?.Definition == null)
            {
                return MeasureKind.Unknown;
            }

            try
            {
                ForgeTypeId spec = param.Definition.GetDataType();
                if (spec == null || string.IsNullOrEmpty(spec.TypeId))
                {
                    return MeasureKind.Unknown;
                }

                return MeasureOfSpec(spec);
            }
            catch (Exception)
            {
                return MeasureKind.Unknown;
            }
        }

        /// <summary>
        /// Each IsValidUnit probe asks whether the spec accepts one representative unit, and the
        /// first spec that accepts one wins. A measurable spec that accepts none of the five falls
        /// through to Other.
        /// </summary>
        private static MeasureKind MeasureOfSpec(ForgeTypeId spec)
        {
            if (!UnitUtils.IsMeasurableSpec(spec))
            {
                // Text, integer, boolean (yes/no), element-id and URL data types are numeric
                // STORAGE but not measurements: a number there is converted by nothing.
                return MeasureKind.Other;
            }

            // Length is tested first, so any spec that accepts millimetres is classed as Length
            // before area, volume, flow or velocity are tried.
            if (UnitUtils.IsValidUnit(spec, UnitTypeId.Millimeters))
            {
                return MeasureKind.Length;
            }

            if (UnitUtils.IsValidUnit(spec, UnitTypeId.SquareMeters))
            {
                return MeasureKind.Area;
            }

            if (UnitUtils.IsValidUnit(spec, UnitTypeId.CubicMeters))
            {
                return MeasureKind.Volume;
            }

            if (UnitUtils.IsValidUnit(spec, UnitTypeId.LitersPerSecond))
            {
                return MeasureKind.Flow;
            }

            if (UnitUtils.IsValidUnit(spec, UnitTypeId.MetersPerSecond))
            {
                return MeasureKind.Velocity;
            }

            // Angle, mass per unit length, electrical current, pressure, force and the rest:
            // a measure, but one this package has no conversion for, so it is never converted.
            return MeasureKind.Other;
        }

        /// <summary>
        /// Resolves a parameter by name, falling back to the element's TYPE only when the
        /// element does not carry it as an instance parameter.
        /// </summary>
        public static Parameter ResolveParameter(Document doc, Element element, string name,
            out Element owner, out bool viaType, out string ambiguity)
        {
            // The out values are set before any lookup, so they are defined on every return path,
            // including when no parameter is found.
            owner = element;
            viaType = false;

            Parameter param = PickByName(element, name, out ambiguity);
            // An ambiguous match on the instance ends the search: the type is not consulted. A
            // name that is ambiguous on the element therefore can never resolve to a type
            // parameter.
            if (param != null || ambiguity != null)
            {
                return param;
            }

            // The lookup moves to the type only when the element has no parameter of that name at
            // all. An element whose type id is invalid returns null with no ambiguity.
            ElementId typeId = element.GetTypeId();
            if (typeId != null && typeId != ElementId.InvalidElementId)
            {
                Element type = doc.GetElement(typeId);
                if (type != null)
                {
                    // Ambiguity on the type comes back through the same out value. Owner and
                    // viaType change only when exactly one type parameter answers to the name.
                    param = PickByName(type, name, out ambiguity);
                    if (param != null)
                    {
                        owner = type;
                        viaType = true;
                    }
                }
            }

            return param;
        }

        /// <summary>
        /// A key that tells parameters apart: the built-in parameter, the shared GUID, or the
        /// parameter's element id; null when none is available.
        /// </summary>
        private static string IdentityKey(Parameter p)
        {
            // Precedence is built-in, then shared GUID, then element id. Two Parameter handles for
            // the same built-in both give "built-in:" plus the enum's integer value, so they count
            // as one.
            if (p.Definition is InternalDefinition internalDef && internalDef.BuiltInParameter != BuiltInParameter.INVALID)
            {
                return "built-in:" + ((int)internalDef.BuiltInParameter).ToString();
            }

            if (p.IsShared)
            {
                return "shared:" + p.GUID.ToString("D");
            }

            ElementId id = p.Id;
            // A parameter that has none of the three identities gives a null key. That null is
            // passed on to DistinctIdentityIndexes unchanged.
            return id != null && id != ElementId.InvalidElementId ? "id:" + id.GetValue().ToString() : null;
        }

        private static Parameter PickByName(Element element, string name, out string ambiguity)
        {
            ambiguity = null;
            // GetParameters returns every parameter that has this display name. Several can share
            // one name, which is why they are grouped by identity before one is chosen.
            IList<Parameter> all = element.GetParameters(name);
            if (all == null || all.Count == 0)
            {
                return null;
            }

            // DistinctIdentityIndexes returns positions in the key list, which are mapped back to
            // parameters. For example, three handles where two are the same built-in and one is
            // shared give two distinct parameters, which makes the name ambiguous.
            List<Parameter> distinct = ParameterWritePolicy
                .DistinctIdentityIndexes(all.Select(IdentityKey).ToList())
                .Select(i => all[i])
                .ToList();
            if (distinct.Count == 1)
            {
                return distinct[0];
            }

            // Two distinct parameters answer to one name and the name cannot say which is
            // meant - saying nothing beats writing the wrong one.
            ambiguity = "'" + name + "' matches " + distinct.Count.ToString() + " parameters on element "
                + element.Id.GetValue() + " (a shared or project parameter beside a built-in one); "
                + "the name cannot say which is meant, so nothing was written.";
            return null;
        }

        /// <summary>
        /// Plans one write: checks the parameter, resolves the unit against the parameter's
        /// data type, and works out the internal-unit value WITHOUT writing anything, so every
        /// parameter of a request is planned and converted before the single transaction
        /// commits and a failure part-way leaves nothing half-written. Every targeting refusal
        /// is raised here; the typed SET_RETURNED_FALSE path happens in <see cref="Execute"/>.
        /// </summary>
        public static PlannedParameterWrite Plan(FidelityLedger ledger, Element owner,
            Parameter param, bool viaType, string requestedElementId,
            string name, string reference, JToken value, string unit)
        {
            // flagId and field identify the requested element and name in every ledger entry. The
            // owner's id, which is the type's id on a fallback, appears only inside messages.
            string flagId = requestedElementId;
            string @field = name;
            // A missing token and an explicit JSON null both mean clear. given is the JSON form of
            // the request, echoed in every refusal row.
            bool clear = value == null || value.Type == JTokenType.Null;
            object given = GivenValue(value);

            // The TYPE_PARAMETER_FALLBACK flag is always raised on a fallback. Whether planning
            // continues after it depends on the ledger's Strict setting as judged by
            // TypeFallbackProceeds.
            if (viaType)
            {
                // The name was found only on the element's type: writing it changes every
                // instance of that type.
                ledger.Raise("TYPE_PARAMETER_FALLBACK",
                    "'" + name + "' is not on element " + requestedElementId + "; it is a TYPE parameter, so writing it changes every instance of type " + owner.Id.GetValue().ToString() + " ('" + owner.Name + "'), not just this element.",
                    flagId, reference, @field, given, null, null, null);
                if (!ParameterWritePolicy.TypeFallbackProceeds(ledger.Strict))
                {
                    return Refused(ledger, flagId, @field, given, unit);
                }
            }

            // The read-only check comes before any unit or value handling, so a read-only
            // parameter is refused even when the value itself is malformed.
            if (param.IsReadOnly)
            {
                ledger.Raise("PARAM_READ_ONLY", "Parameter '" + name + "' is read-only on element " + owner.Id.GetValue().ToString() + ", so it cannot be written.",
                    flagId, reference, @field, given, null, null, null);
                return Refused(ledger, flagId, @field, given, unit);
            }

            // The plan is built up front so each branch below only fills its kind-specific fields.
            // On any refusal it is dropped and null is returned instead.
            StorageType storage = param.StorageType;
            PlannedParameterWrite plan = new PlannedParameterWrite
            {
                Owner = owner,
                Param = param,
                Name = name,
                RequestedElementId = requestedElementId,
                Ref = reference,
                Clear = clear,
                ViaType = viaType,
                Storage = storage,
            };

            // A unit against anything but a measured quantity is a mistake the caller made
            // and must not be quietly discarded.
            if (!string.IsNullOrWhiteSpace(unit) && (storage != StorageType.Double))
            {
                ledger.Raise("UNIT_INVALID_FOR_SPEC", "Unit '" + unit.Trim() + "' was declared for '" + name + "', which is a " + storage.ToString() + " parameter, not a measurable quantity; refusing rather than ignoring the unit.",
                    flagId, reference, @field, given, null, unit.Trim(), null);
                return Refused(ledger, flagId, @field, given, unit);
            }

            // The policy is told whether the storage is Double or Integer. As the refusal message
            // says, a clear there would store 0, so it is refused rather than written.
            if (clear)
            {
                if (!ParameterWritePolicy.ClearIsMeaningful(
                        storage == StorageType.Double,
                        storage == StorageType.Integer))
                {
                    ledger.Raise("SET_RETURNED_FALSE", "'" + name + "' is a " + storage.ToString() + " parameter; clearing it would write 0, a value nobody asked for. Nothing was written - give an explicit value.",
                        flagId, reference, @field, given, null, null, null);
                    return Refused(ledger, flagId, @field, given, unit);
                }

                // A text parameter clears to an empty string and an element-id parameter clears to
                // InvalidElementId's value. Any other storage that reaches this switch is refused.
                switch (storage)
                {
                    case StorageType.String:
                        plan.Kind = PlannedKind.Text;
                        plan.Text = "";
                        break;
                    case StorageType.ElementId:
                        plan.Kind = PlannedKind.ElementId;
                        plan.ElementIdValue = ElementId.InvalidElementId.GetValue();
                        break;
                    default:
                        ledger.Raise("SET_RETURNED_FALSE", "Cannot clear a parameter of StorageType '" + storage.ToString() + "'.",
                            flagId, reference, @field, given, null, null, null);
                        return Refused(ledger, flagId, @field, given, unit);
                }
                return plan;
            }

            // Each branch only records its reason in numericProblem. The single refusal below
            // reports whichever reason was set, under one code.
            string numericProblem = null;
            switch (storage)
            {
                case StorageType.String:
                    plan.Kind = PlannedKind.Text;
                    // A scalar string is taken as it is; a number or boolean is written as its
                    // culture-independent text form, and anything that is not a scalar is
                    // refused.
                    if (value is JValue textValue)
                    {
                        // Numbers and booleans are written in invariant form, so JSON 2.5 becomes
                        // "2.5" and true becomes "True" whatever the host culture is.
                        plan.Text = textValue.Type == JTokenType.String
                            ? (string)textValue.Value
                            : Convert.ToString(textValue.Value, CultureInfo.InvariantCulture);
                    }
                    else
                    {
                        numericProblem = "a text parameter takes a single string, number or boolean, not " + value.Type.ToString();
                    }
                    break;
                case StorageType.Integer:
                    plan.Kind = PlannedKind.Integer;
                    // RequestedValue keeps the accepted integer for the row. For example, true
                    // becomes 1 and 3.0 becomes 3, while 3.5 sets numericProblem instead.
                    if (TryIntegerValue(value, out int whole, out numericProblem))
                    {
                        plan.Integer = whole;
                        plan.RequestedValue = whole;
                    }
                    break;
                case StorageType.ElementId:
                    plan.Kind = PlannedKind.ElementId;
                    // Only integer tokens and decimal text are accepted: 12345 and "12345" both
                    // pass, but a float token such as 12.0 is refused.
                    if (!TryElementIdValue(value, out long elementId))
                    {
                        numericProblem = "'" + value + "' is not a valid element id (a whole number)";
                    }
                    else
                    {
                        plan.ElementIdValue = elementId;
                    }
                    break;
                case StorageType.Double:
                    plan.Kind = PlannedKind.Double;
                    // TryDoubleValue refuses non-numeric and non-finite input. A unit refusal from
                    // PlanDouble has already raised its own code, so that path returns at once
                    // without the generic SET_RETURNED_FALSE entry.
                    if (!TryDoubleValue(value, out double number))
                    {
                        numericProblem = "'" + value + "' is not a finite number";
                    }
                    else if (!PlanDouble(ledger, plan, number, unit, flagId, @field, reference, given))
                    {
                        return Refused(ledger, flagId, @field, given, unit);
                    }
                    break;
                default:
                    numericProblem = "StorageType '" + storage.ToString() + "' cannot be written";
                    break;
            }

            // This is the one exit for every value that does not fit its storage. It raises the
            // flag and adds the applied:false row through Refused.
            if (numericProblem != null)
            {
                // A value that does not fit the storage is refused, never rounded or coerced.
                ledger.Raise("SET_RETURNED_FALSE", "'" + name + "': " + numericProblem + ". Nothing was written (the value is never rounded or coerced).",
                    flagId, reference, @field, given, null, null, null);
                return Refused(ledger, flagId, @field, given, unit);
            }

            return plan;
        }

        /// <summary>
        /// Raises an up-front refusal and registers it as an applied:false row.
        /// </summary>
        public static void RaiseRefusal(FidelityLedger ledger, string code, string message,
            string elementId, string reference, string field, object given, string unit)
        {
            // This is the same flag-then-row pair that Plan produces, for refusals the caller
            // decides before any plan exists. The unit is trimmed, or null when blank.
            ledger.Raise(code, message, elementId, reference, field, given, null,
                string.IsNullOrWhiteSpace(unit) ? null : unit.Trim(), null);
            Refused(ledger, elementId, field, given, unit);
        }

        /// <summary>
        /// Registers the refusal as an applied:false row and returns null; one site for every
        /// refusal.
        /// </summary>
        private static PlannedParameterWrite Refused(FidelityLedger ledger, string elementId,
            string field, object given, string unit)
        {
            // The actual value and the remaining columns are left null. A unit appears only when
            // one was declared, and then trimmed.
            ledger.AddRow(elementId, field, given, null,
                string.IsNullOrWhiteSpace(unit) ? null : unit.Trim(), null, false);
            return null;
        }

        /// <summary>The requested JToken as a JSON value, for the response rows.</summary>
        public static object GivenValue(JToken value)
        {
            // Numbers are normalised to double, so integer and float tokens look alike in rows;
            // for example, 5 and 5.0 both echo as 5. Booleans stay boolean, and other scalars
            // become invariant text.
            if (value is JValue jv && jv.Value != null)
            {
                switch (jv.Type)
                {
                    case JTokenType.Float:
                    case JTokenType.Integer:
                        return Convert.ToDouble(jv.Value, CultureInfo.InvariantCulture);
                    case JTokenType.Boolean:
                        return jv.Value;
                    default:
                        return Convert.ToString(jv.Value, CultureInfo.InvariantCulture);
                }
            }

            // Arrays and objects are echoed as compact JSON text, so the row still shows what was
            // sent. A missing or null token gives null.
            return value != null && value.Type != JTokenType.Null ? value.ToString(Newtonsoft.Json.Formatting.None) : (object)null;
        }

        private static bool TryDoubleValue(JToken value, out double number)
        {
            number = 0;
            if (!(value is JValue jv) || jv.Value == null)
            {
                return false;
            }

            // Boolean tokens are refused for a measured value, so true is never read as 1 for a
            // Double parameter. Text is parsed by ParameterWritePolicy.TryParseNumber.
            switch (jv.Type)
            {
                case JTokenType.Float:
                case JTokenType.Integer:
                    number = Convert.ToDouble(jv.Value, CultureInfo.InvariantCulture);
                    // NaN and infinities are refused even when the token is numeric, so such a
                    // value never reaches unit conversion or Parameter.Set.
                    return !double.IsNaN(number) && !double.IsInfinity(number);
                case JTokenType.String:
                    return ParameterWritePolicy.TryParseNumber((string)jv.Value, out number);
                default:
                    return false;
            }
        }

        /// <summary>
        /// A whole JSON number, a boolean (1/0) or integer text; a fraction is refused, never
        /// rounded.
        /// </summary>
        private static bool TryIntegerValue(JToken value, out int whole, out string why)
        {
            whole = 0;
            why = null;

            if (!(value is JValue jv) || jv.Value == null)
            {
                why = "an integer parameter takes a single number or boolean, not " + value.Type;
                return false;
            }

            switch (jv.Type)
            {
                case JTokenType.Boolean:
                    // Booleans map to 1 and 0, which lets yes/no parameters stored as integers
                    // take a JSON true or false.
                    whole = (bool)jv.Value ? 1 : 0;
                    return true;
                case JTokenType.Integer:
                case JTokenType.Float:
                    // Numeric tokens pass only when TryWholeNumber accepts them. For example, 4.0
                    // gives 4 but 4.5 is refused, and the range limit is decided in that method
                    // too.
                    if (ParameterWritePolicy.TryWholeNumber(Convert.ToDouble(jv.Value, CultureInfo.InvariantCulture), out whole))
                    {
                        return true;
                    }

                    why = "'" + jv + "' is not a whole number inside the integer range; it is not rounded";
                    return false;
                case JTokenType.String:
                    // NumberStyles.Integer allows only whitespace and a leading sign. "42" and
                    // "-7" pass, while "4.0" and "1,000" fail.
                    if (int.TryParse((string)jv.Value, NumberStyles.Integer, CultureInfo.InvariantCulture, out whole))
                    {
                        return true;
                    }

                    why = "'" + jv + "' is not a valid integer";
                    return false;
                default:
                    why = "'" + jv + "' is not a valid integer/boolean";
                    return false;
            }
        }

        /// <summary>
        /// Accepts an element id as a whole JSON number or as decimal text.
        /// </summary>
        private static bool TryElementIdValue(JToken value, out long id)
        {
            id = 0;
            if (!(value is JValue jv) || jv.Value == null)
            {
                return false;
            }

            if (jv.Type == JTokenType.Integer)
            {
                id = Convert.ToInt64(jv.Value, CultureInfo.InvariantCulture);
                return true;
            }

            // Text is parsed as a long, so an id beyond double precision keeps every digit.
            return jv.Type == JTokenType.String && long.TryParse((string)jv.Value, NumberStyles.Integer, CultureInfo.InvariantCulture, out id);
        }

        /// <summary>
        /// Resolves the parameter's data type, matches any declared unit against it, and
        /// fills the plan's internal-unit value. <paramref name="number"/> is as requested.
        /// </summary>
        private static bool PlanDouble(FidelityLedger ledger, PlannedParameterWrite plan,
            double number, string unit, string flagId, string field, string reference, object given)
        {
            // A unit that is blank or only whitespace counts as no unit at all.
            string declaredUnit = string.IsNullOrWhiteSpace(unit) ? null : unit.Trim();
            // DataType on the plan records the spec TypeId, or the failure description, for
            // Describe to report later.
            ForgeTypeId spec = SpecOf(plan.Param, out string specDescription);
            plan.DataType = specDescription;

            bool isMeasurable = spec != null && UnitUtils.IsMeasurableSpec(spec);
            // There are three classes: not measurable (no spec, or not a measure), Length (accepts
            // millimetres, the same probe MeasureOfSpec uses) and every other measure.
            WriteSpecClass specClass = !isMeasurable
                ? WriteSpecClass.NotMeasurable
                : (UnitUtils.IsValidUnit(spec, UnitTypeId.Millimeters) ? WriteSpecClass.Length : WriteSpecClass.OtherMeasurable);

            ForgeTypeId declaredUnitId = null;
            bool declaredResolves = false;
            bool declaredValid = false;
            // A declared unit is resolved only for a measurable spec. Otherwise both flags stay
            // false and DecideUnit judges on that basis.
            if (declaredUnit != null && isMeasurable)
            {
                declaredResolves = TryResolveUnit(declaredUnit, out declaredUnitId);
                // A valid unit must both resolve and be accepted by the spec. For example, a unit
                // that resolves to UnitTypeId.Meters on an area spec resolves but is not valid.
                declaredValid = declaredResolves && UnitUtils.IsValidUnit(spec, declaredUnitId);
            }

            UnitDecision decision = ParameterWritePolicy.DecideUnit(
                specClass, declaredUnit, declaredResolves, declaredValid, specDescription, plan.Name);
            // The second call has the same inputs plus the hint. The hint is built by reflection
            // over every unit, so it is worked out only when a refusal needs it.
            if (!decision.Allowed && isMeasurable)
            {
                // A refusal for a measurable spec carries the list of units valid for it.
                decision = ParameterWritePolicy.DecideUnit(specClass, declaredUnit,
                    declaredResolves, declaredValid, specDescription, plan.Name,
                    ValidUnitsHint(spec));
            }

            if (!decision.Allowed)
            {
                ledger.Raise(decision.RefusalCode, decision.Message,
                    flagId, reference, field, given, null, declaredUnit, null);
                return false;
            }

            // This is the only place where a missing unit is given a unit id. The conversion below
            // always runs on declaredUnitId.
            if (decision.LengthDefaultedToMm)
            {
                // No unit was given for a length: the value is taken as millimetres.
                declaredUnitId = UnitTypeId.Millimeters;
            }

            plan.IsLength = specClass == WriteSpecClass.Length;
            plan.LengthDefaultedToMm = decision.LengthDefaultedToMm;
            plan.UnitId = declaredUnitId;
            // For example, 3000 with millimetres gives 3000 / 304.8, about 9.8425 internal feet.
            plan.InternalValue = UnitUtils.ConvertToInternalUnits(number, declaredUnitId);
            // Length rows always speak millimetres whatever unit was declared. Other measures use
            // the label the decision returned.
            plan.UnitLabel = plan.IsLength ? "mm" : decision.UnitLabel;
            // A length declared in another unit is restated in mm from its internal value. For
            // example, 3 resolved to UnitTypeId.Meters gives about 9.8425 ft and then 3000 mm.
            // When the label is exactly "Millimeters", or the spec is not a length, the number
            // stays as sent.
            plan.RequestedValue = plan.IsLength
                                  && !string.Equals(decision.UnitLabel, "Millimeters", StringComparison.Ordinal)
                ? FeetToMillimeters(plan.InternalValue)
                : number;
            return true;
        }

        /// <summary>
        /// This works like DetectLength's probe but returns the spec itself. Any failure gives
        /// null, which counts as not measurable in PlanDouble and as a mismatch in SameSpec.
        /// </summary>
        private static ForgeTypeId SpecOf(Parameter param, out string description)
        {
            try
            {
                ForgeTypeId spec = param.Definition?.GetDataType();
                if (spec == null || string.IsNullOrEmpty(spec.TypeId))
                {
                    description = "(GetDataType returned an empty ForgeTypeId)";
                    return null;
                }

                description = spec.TypeId;
                return spec;
            }
            catch (Exception ex)
            {
                description = "(type detection threw: " + ex.Message + ")";
                return null;
            }
        }

        /// <summary>
        /// Resolves a declared unit: an explicit unit TypeId must be a unit Revit knows;
        /// any other name is mapped by <c>ParameterWritePolicy.UnitMemberName</c> to a
        /// <see cref="UnitTypeId"/> property, read by reflection.
        /// </summary>
        private static bool TryResolveUnit(string declared, out ForgeTypeId unitId)
        {
            unitId = null;

            // The explicit TypeId form is recognised by ParameterWritePolicy.IsUnitTypeId and
            // trimmed before the ForgeTypeId is built.
            if (ParameterWritePolicy.IsUnitTypeId(declared))
            {
                // The explicit TypeId form names a unit directly; it must resolve through
                // Revit's own unit registry before the value is trusted.
                ForgeTypeId explicitId = new ForgeTypeId(declared.Trim());
                if (!UnitUtils.IsUnit(explicitId))
                {
                    return false;
                }

                unitId = explicitId;
                return true;
            }

            // Other names go through UnitMemberName. A null result means the policy knows no
            // member for that name, and the unit is refused without any reflection.
            string memberName = ParameterWritePolicy.UnitMemberName(declared);
            if (memberName == null)
            {
                return false;
            }

            try
            {
                // IgnoreCase lets any casing of the member name match. A missing member, a value
                // that is not a ForgeTypeId, or an exception all leave unitId null and return
                // false.
                PropertyInfo member = typeof(UnitTypeId).GetProperty(memberName,
                    BindingFlags.Static | BindingFlags.Public | BindingFlags.IgnoreCase);
                unitId = member?.GetValue(null) as ForgeTypeId;
            }
            catch (Exception)
            {
                unitId = null;
            }

            return unitId != null;
        }

        /// <summary>
        /// The sorted names of the <see cref="UnitTypeId"/> members valid for a spec, for a
        /// refusal that is useful rather than only declarative; null if they cannot be read.
        /// </summary>
        private static string ValidUnitsHint(ForgeTypeId spec)
        {
            try
            {
                List<string> names = new List<string>();
                // Only public static properties typed ForgeTypeId are candidate units, and each
                // one is tested against the spec.
                foreach (PropertyInfo member in typeof(UnitTypeId).GetProperties(
                    BindingFlags.Static | BindingFlags.Public))
                {
                    if (member.PropertyType != typeof(ForgeTypeId))
                    {
                        continue;
                    }

                    if (member.GetValue(null) is ForgeTypeId unitId && UnitUtils.IsValidUnit(spec, unitId))
                    {
                        names.Add(member.Name);
                    }
                }
                // Ordinal sorting keeps the hint in the same order on every run.
                names.Sort(StringComparer.Ordinal);
                return string.Join(", ", names);
            }
            catch (Exception)
            {
                // Any reflection failure gives null, which is passed to DecideUnit as the hint.
                return null;
            }
        }

        /// <summary>
        /// Converts an internal value to the row's unit: always mm for a length, whatever was
        /// declared, and otherwise the resolved UnitId. For example, a length of 9.8425 internal
        /// feet reads as 3000.
        /// </summary>
        private static double ActualInRowUnit(PlannedParameterWrite w, double rawInternal)
        {
            return w.IsLength ? FeetToMillimeters(rawInternal) : UnitUtils.ConvertFromInternalUnits(rawInternal, w.UnitId);
        }

        // ---- Execution: one batch per request -------------------------------------------------

        /// <summary>
        /// Executes one planned write inside the command's transaction. A failure is raised
        /// and recorded as an applied:false row; every success is collected into
        /// <paramref name="set"/>, which <see cref="Verify"/> then reads back after
        /// regeneration.
        /// </summary>
        public static bool Execute(PlannedParameterWrite w, FidelityLedger ledger, ParameterWriteSet set)
        {
            // The requested value is worked out before Set, so a failure row still carries the
            // planned value.
            object requested = RequestedForRow(w);
            // Only Double writes carry a unit in their rows. Text, integer and element-id rows
            // leave it null.
            string unit = w.Kind == PlannedKind.Double ? w.UnitLabel : null;
            bool ok;
            try
            {
                switch (w.Kind)
                {
                    case PlannedKind.Text:
                        ok = w.Param.Set(w.Text ?? "");
                        break;
                    case PlannedKind.Integer:
                        ok = w.Param.Set(w.Integer);
                        break;
                    case PlannedKind.ElementId:
                        ok = w.Param.Set(ElementIdCompat.New(w.ElementIdValue));
                        break;
                    default:
                        // The Double case is the default. It writes the internal-unit value that
                        // PlanDouble worked out.
                        ok = w.Param.Set(w.InternalValue);
                        break;
                }
            }
            catch (Autodesk.Revit.Exceptions.InvalidOperationException ex)
            {
                // Parameter.Set refuses a read-only parameter; the up-front IsReadOnly check
                // already covers that, this is the belt to its braces.
                return NotWritten(ledger, "PARAM_READ_ONLY", w, requested, unit, "Parameter.Set refused (" + ex.Message + ").");
            }
            catch (Exception ex)
            {
                return NotWritten(ledger, "SET_RETURNED_FALSE", w, requested, unit, "Parameter.Set threw (" + ex.Message + ").");
            }

            // A false return is a refusal separate from an exception. Either way the plan is left
            // out of the set, so Verify never reads it back.
            if (!ok)
            {
                return NotWritten(ledger, "SET_RETURNED_FALSE", w, requested, unit,
                    "Parameter.Set returned false: '" + w.Name + "' was not written.");
            }

            // Only successful writes are collected, so Verify and RequireRows cover exactly the
            // parameters that Set accepted.
            set.Items.Add(w);
            return true;
        }

        private static bool NotWritten(FidelityLedger ledger, string code, PlannedParameterWrite w,
            object requested, string unit, string message)
        {
            // In-band applied:false row first, then the code/flag entry.
            ledger.AddRow(w.OwnerId, w.Name, requested, null, unit, null, false);
            // The row uses the owner's id, which is the type on a fallback, while the flag keeps
            // the requested element id, so both can be traced.
            ledger.Raise(code, "'" + w.Name + "' on element " + w.OwnerId + ": " + message,
                w.RequestedElementId, w.Ref, w.Name, requested, null, unit, null);
            return false;
        }

        private static object RequestedForRow(PlannedParameterWrite w)
        {
            // Integers become doubles to match GivenValue's numbers, and ids become text so that a
            // 64-bit id is not rounded. A Double returns RequestedValue, which is in mm for a
            // length.
            switch (w.Kind)
            {
                case PlannedKind.Text:
                    return w.Text ?? "";
                case PlannedKind.Integer:
                    return (double)w.Integer;
                case PlannedKind.ElementId:
                    return w.ElementIdValue.ToString(CultureInfo.InvariantCulture);
                default:
                    return w.RequestedValue;
            }
        }

        /// <summary>
        /// Reads every written parameter back AFTER <c>doc.Regenerate()</c> and checks it
        /// against what was requested: numbers through the ledger's numeric check, text and
        /// element ids as exact strings. A read-back that fails is recorded as an
        /// applied:false row with READBACK_MISMATCH. Rows carry the parameter's own unit.
        /// </summary>
        public static void Verify(Document doc, ParameterWriteSet set, FidelityLedger ledger)
        {
            // An empty set returns before Regenerate, so a request with no successful writes never
            // regenerates the document.
            if (set.Items.Count == 0)
            {
                return;
            }

            // Regenerating first means each value is read from the model after it has been brought
            // up to date by the writes.
            doc.Regenerate();
            foreach (PlannedParameterWrite w in set.Items)
            {
                string elementId = w.OwnerId;
                // Only the owner's validity is checked. An owner that no longer exists throws into
                // the catch below and becomes a READBACK_MISMATCH.
                Parameter p = w.Owner.IsValidObject ? w.Param : null;
                try
                {
                    if (p == null)
                    {
                        // The owner no longer exists after regeneration.
                        throw new System.InvalidOperationException("the element is gone");
                    }

                    switch (w.Kind)
                    {
                        case PlannedKind.Text:
                            // A null string read back compares as empty, so a text parameter that
                            // was cleared to "" passes.
                            ledger.CheckString(elementId, w.Name, w.Text ?? "", p.AsString() ?? "", w.Ref);
                            break;
                        case PlannedKind.ElementId:
                            // A cleared element id was planned as InvalidElementId's value, so it
                            // compares against that same value as text.
                            ledger.CheckString(elementId, w.Name, w.ElementIdValue.ToString(CultureInfo.InvariantCulture),
                                p.AsElementId().GetValue().ToString(CultureInfo.InvariantCulture), w.Ref);
                            break;
                        case PlannedKind.Integer:
                            ledger.CheckNumber(elementId, w.Name, w.Integer, p.AsInteger(), null, "integer", FidelityQuantity.Other, null, w.Ref);
                            break;
                        default:
                            double actualInternal = p.AsDouble();
                            // Both sides go through the same conversion, so the comparison happens
                            // in the row unit. For example, 9.8425 ft planned and read gives 3000
                            // mm against 3000 mm, and the raw internal value goes along too.
                            double requestedNow = ActualInRowUnit(w, w.InternalValue);
                            double actualNow = ActualInRowUnit(w, actualInternal);
                            ledger.CheckNumber(elementId, w.Name,
                                requestedNow,
                                actualNow, actualInternal, w.UnitLabel, w.IsLength ? FidelityQuantity.Length : FidelityQuantity.Other, null, w.Ref);
                            // The row shows the requested value as planned rather than the
                            // converted copy CheckNumber recorded.
                            ledger.Rows[ledger.Rows.Count - 1].Requested = w.RequestedValue;
                            break;
                    }
                }
                catch (Exception ex)
                {
                    // Here the row carries the owner id while the flag carries the requested
                    // element id, the same split as NotWritten.
                    ledger.AddRow(elementId, w.Name, RequestedForRow(w), null, w.UnitLabel, null, false);
                    ledger.Raise("READBACK_MISMATCH",
                        "'" + w.Name + "' cannot be read back after Regenerate (" + ex.Message + ").",
                        w.RequestedElementId, w.Ref, w.Name, RequestedForRow(w), null, w.UnitLabel, null);
                }
            }

            // Every requested (element, parameter) pair owes exactly one wide row.
            ledger.RequireRows(set.Items.Select(w => (w.OwnerId, w.Name)));
        }

        /// <summary>The planned facts a caller reads back beside the rows.</summary>
        public static object Describe(PlannedParameterWrite w)
        {
            // Only planned writes reach here, which is why existed is always true. onType and
            // lengthUnitDefaultedToMillimeters are either true or null, never false, and fields
            // that apply only to Doubles are null for other kinds.
            return new
            {
                name = w.Name,
                existed = true,
                mode = w.Clear ? "clear" : "set",
                storageType = w.Storage.ToString(),
                dataType = w.DataType,
                unit = w.Kind == PlannedKind.Double ? w.UnitLabel : null,
                lengthUnitDefaultedToMillimeters = w.LengthDefaultedToMm ? true : (bool?)null,
                requestedValue = w.Kind == PlannedKind.Double ? (object)w.RequestedValue : null,
                internalValue = w.Kind == PlannedKind.Double ? (double?)w.InternalValue : null,
                onType = w.ViaType ? true : (bool?)null,
                elementId = w.OwnerId
            };
        }

        /// <summary>Finds the parameter that answers to exactly one name, or null with <paramref name="ambiguity"/> set.</summary>
        public static Parameter FindOnElement(Element element, string name, out string ambiguity)
        {
            // This is the same name resolution as the first step of ResolveParameter, without the
            // fallback to the type.
            return PickByName(element, name, out ambiguity);
        }

        /// <summary>
        /// Whether two parameters have the SAME spec, compared by their data type ids.
        /// </summary>
        public static bool SameSpec(Parameter source, Parameter target, out string sourceSpec, out string targetSpec)
        {
            ForgeTypeId a = SpecOf(source, out sourceSpec);
            ForgeTypeId b = SpecOf(target, out targetSpec);
            // Both specs must be read. A failure on either side returns false, with the reason
            // left in that side's out description.
            return a != null && b != null && string.Equals(a.TypeId, b.TypeId, StringComparison.Ordinal);
        }

        /// <summary>Copies one parameter value in its own StorageType, queueing the target for read-back proof.</summary>
        public static bool CopyValue(FidelityLedger ledger, Element target, Parameter source,
            Parameter targetParam, string reference, List<PendingCopy> queue)
        {
            // The PendingCopy is filled before any Set, so a failure row already knows the storage
            // and name. Storage comes from the source parameter.
            PendingCopy c = new PendingCopy { Target = target, TargetParam = targetParam, Name = source.Definition.Name, Ref = reference, Storage = source.StorageType };
            bool ok;
            try
            {
                switch (source.StorageType)
                {
                    case StorageType.Double:
                        // The raw internal value is copied as it is, since both parameters hold
                        // internal units. IsLength only changes how the rows display the value.
                        c.SourceRaw = source.AsDouble();
                        c.IsLength = DetectMeasure(source) == MeasureKind.Length;
                        ok = targetParam.Set(c.SourceRaw);
                        break;
                    case StorageType.Integer:
                        c.SourceInteger = source.AsInteger();
                        ok = targetParam.Set(c.SourceInteger);
                        break;
                    case StorageType.String:
                        // A null source string is copied as an empty string, and that same string
                        // is compared at read-back.
                        c.SourceText = source.AsString() ?? "";
                        ok = targetParam.Set(c.SourceText);
                        break;
                    case StorageType.ElementId:
                        ElementId sourceId = source.AsElementId();
                        // The id is kept as a long so that VerifyCopies can compare it exactly as
                        // text.
                        c.SourceElementId = sourceId.GetValue();
                        ok = targetParam.Set(sourceId);
                        break;
                    default:
                        // Any other storage is refused before Set is ever called.
                        return CopyNotWritten(ledger, "SET_RETURNED_FALSE", c, "StorageType '" + source.StorageType.ToString() + "' cannot be copied.");
                }
            }
            catch (Autodesk.Revit.Exceptions.InvalidOperationException ex)
            {
                return CopyNotWritten(ledger, "PARAM_READ_ONLY", c, "Parameter.Set refused (" + ex.Message + ").");
            }
            catch (Exception ex)
            {
                return CopyNotWritten(ledger, "SET_RETURNED_FALSE", c, "Parameter.Set threw (" + ex.Message + ").");
            }

            if (!ok)
            {
                return CopyNotWritten(ledger, "SET_RETURNED_FALSE", c, "Parameter.Set returned false: '" + c.Name + "' was not copied.");
            }

            // Only copies that Set accepted are queued for VerifyCopies.
            queue.Add(c);
            return true;
        }

        private static object CopyRequested(PendingCopy c)
        {
            switch (c.Storage)
            {
                case StorageType.Double:
                    // Lengths are reported in mm, for example 10 ft as 3048. Other doubles stay
                    // raw internal numbers, which CopyUnit labels "internal".
                    return c.IsLength ? FeetToMillimeters(c.SourceRaw) : (object)c.SourceRaw;
                case StorageType.Integer:
                    return (double)c.SourceInteger;
                case StorageType.ElementId:
                    // Decimal text, so a 64-bit id is not rounded by a double.
                    return c.SourceElementId.ToString(CultureInfo.InvariantCulture);
                default:
                    return c.SourceText ?? "";
            }
        }

        private static string CopyUnit(PendingCopy c)
        {
            return c.Storage == StorageType.Double ? (c.IsLength ? "mm" : "internal") : null;
        }

        /// <summary>
        /// One applied:false row beside the refusal code, so a reader learns which parameter
        /// failed to copy.
        /// </summary>
        private static bool CopyNotWritten(FidelityLedger ledger, string code, PendingCopy c, string message)
        {
            // A requested value exists only for the four storages that can be copied. Any other
            // storage gives null in the row and the flag.
            object requested = c.Storage == StorageType.Double || c.Storage == StorageType.Integer
                               || c.Storage == StorageType.String || c.Storage == StorageType.ElementId
                ? CopyRequested(c) : null;
            ledger.AddRow(c.TargetId, c.Name, requested, null, CopyUnit(c), null, false);
            ledger.Raise(code, "'" + c.Name + "' on element " + c.TargetId + ": " + message,
                c.TargetId, c.Ref, c.Name, requested, null, CopyUnit(c), null);
            return false;
        }

        public static void VerifyCopies(Document doc, List<PendingCopy> queue, FidelityLedger ledger)
        {
            if (queue.Count == 0)
            {
                return;
            }

            // The copies are read back after regeneration.
            doc.Regenerate();
            foreach (PendingCopy c in queue)
            {
                string targetId = c.TargetId;
                try
                {
                    // Only the target element is checked. An invalid target throws into the catch
                    // below and is recorded as READBACK_MISMATCH.
                    if (!c.Target.IsValidObject)
                    {
                        throw new System.InvalidOperationException("the element is gone");
                    }

                    Parameter p = c.TargetParam;
                    switch (c.Storage)
                    {
                        case StorageType.Double:
                            double actual = p.AsDouble();
                            if (c.IsLength)
                            {
                                // Lengths are compared in mm, with both sides converted. The raw
                                // actual value is passed alongside.
                                ledger.CheckNumber(targetId, c.Name, FeetToMillimeters(c.SourceRaw),
                                    FeetToMillimeters(actual), actual, "mm", FidelityQuantity.Length, null, c.Ref);
                            }
                            else
                            {
                                // Doubles that are not lengths are compared in internal units
                                // under the label "internal"; an area, for example, stays in
                                // square feet.
                                ledger.CheckNumber(targetId, c.Name, c.SourceRaw, actual, actual, "internal", FidelityQuantity.Other, null, c.Ref);
                            }
                            break;
                        case StorageType.Integer:
                            ledger.CheckNumber(targetId, c.Name, c.SourceInteger, p.AsInteger(), null, "integer", FidelityQuantity.Other, null, c.Ref);
                            break;
                        case StorageType.ElementId:
                            ledger.CheckString(targetId, c.Name, c.SourceElementId.ToString(CultureInfo.InvariantCulture),
                                p.AsElementId().GetValue().ToString(CultureInfo.InvariantCulture), c.Ref);
                            break;
                        default:
                            ledger.CheckString(targetId, c.Name, c.SourceText ?? "", p.AsString() ?? "", c.Ref);
                            break;
                    }
                }
                catch (Exception ex)
                {
                    ledger.AddRow(targetId, c.Name, CopyRequested(c), null, CopyUnit(c), null, false);
                    ledger.Raise("READBACK_MISMATCH",
                        "'" + c.Name + "' cannot be read back after Regenerate (" + ex.Message + ").",
                        targetId, c.Ref, c.Name, CopyRequested(c), null, CopyUnit(c), null);
                }
            }

            // Every queued (target, name) pair must end with one row, just as Verify requires for
            // writes.
            ledger.RequireRows(queue.Select(c => (c.TargetId, c.Name)));
        }

        /// <summary>
        /// Kind decides which value field Execute writes: Text, Integer, ElementIdValue or
        /// InternalValue. RequestedValue is only for display, in mm for lengths.
        /// </summary>
        public sealed class PlannedParameterWrite
        {
            public Element Owner { get; set; }
            public Parameter Param { get; set; }
            public string Name { get; set; }
            public string RequestedElementId { get; set; }
            public string Ref { get; set; }
            public PlannedKind Kind { get; set; }
            public bool Clear { get; set; }
            public bool ViaType { get; set; }
            public string Text { get; set; }
            public int Integer { get; set; }
            public long ElementIdValue { get; set; }
            /// <summary>
            /// This is in Revit internal units and is set only for Double plans. It is what goes to
            /// Parameter.Set.
            /// </summary>
            public double InternalValue { get; set; }
            public double RequestedValue { get; set; }
            public string UnitLabel { get; set; }
            public bool IsLength { get; set; }
            public bool LengthDefaultedToMm { get; set; }
            public StorageType Storage { get; set; }
            public string DataType { get; set; }
            /// <summary>
            /// Set only for Double plans. ActualInRowUnit uses it for measures that are not
            /// lengths.
            /// </summary>
            internal ForgeTypeId UnitId { get; set; }
            /// <summary>
            /// When ViaType is set, Owner is the type, so this is the type's id rather than the
            /// requested element's.
            /// </summary>
            public string OwnerId => Owner.Id.GetValue().ToString();
        }

        public sealed class ParameterWriteSet
        {
            /// <summary>
            /// Execute fills this list with successful writes and Verify reads it back after
            /// regeneration.
            /// </summary>
            public List<PlannedParameterWrite> Items { get; } = new List<PlannedParameterWrite>();
        }

        public sealed class PendingCopy
        {
            public Element Target { get; set; }
            public Parameter TargetParam { get; set; }
            public string Name { get; set; }
            public string Ref { get; set; }
            public StorageType Storage { get; set; }
            /// <summary>
            /// The source value in internal units, copied to the target unchanged.
            /// </summary>
            public double SourceRaw { get; set; }
            public int SourceInteger { get; set; }
            public string SourceText { get; set; }
            public long SourceElementId { get; set; }
            public bool IsLength { get; set; }
            public string TargetId => Target.Id.GetValue().ToString();
        }

        public enum PlannedKind { Text, Integer, Double, ElementId }

        /// <summary>
        /// Unknown means the data type could not be read, which is distinct from a known spec that
        /// is not a length.
        /// </summary>
        public enum LengthKind { Length, NotLength, Unknown, Millimeters = Length, Yes = Length, No = NotLength }

        /// <summary>
        /// Other covers non-measurable specs and measures with no mapped unit. Unknown only means
        /// the data type could not be read at all.
        /// </summary>
        public enum MeasureKind { Length, Area, Volume, Flow, Velocity, Other, Unknown }
    }

    /// <summary>
    /// The other name callers give <see cref="ParameterUnitHelper.LengthKind"/>: Detected is a
    /// parameter measured as a length.
    /// </summary>
    public static class LengthVerdict
    {
        public const ParameterUnitHelper.LengthKind Detected = ParameterUnitHelper.LengthKind.Length;
    }
}
