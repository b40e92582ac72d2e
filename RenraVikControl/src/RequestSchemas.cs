/*
 * Turns request types into JSON Schema objects by reflection, so each control tool can advertise
 * the exact shape of its arguments. Tool<T> hands the schema of T to a ControlTool. Schema
 * serializes the tree that Build returns. Build maps primitives, enums, arrays, lists and
 * string-keyed dictionaries directly and walks the public writable properties of any other type.
 * While it walks, it adds fixed operator guidance and limits to named fields, and it marks
 * constructor parameters without defaults as required.
 */
using System;using System.Collections.Generic;using System.Linq;
using System.Reflection;using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.Json.Serialization;
using RenraVik.Core;
namespace RenraVik.Control;
/// <summary>
/// Positional record, so its primary constructor drives the required list: MinimumWidthPt and
/// IncludeHairlines have defaults and stay optional, and the other seven fields become required.
/// </summary>
internal sealed record ThinLineApplyArgs(
 string JobId,int ExpectedRevision,string IdempotencyKey,int[] Pages,string[] SelectedStrokeIds,
 string ReviewFingerprint,bool ReviewAcknowledged,double MinimumWidthPt=.25,bool IncludeHairlines=true);
internal static class ToolSchemas
{
 /// <summary>
 /// Builds the schema eagerly from T, so an unsupported or recursive T throws here, when the tool
 /// is created.
 /// </summary>
 public static ControlTool Tool<T>(string name,string description,bool readOnly=false)=>
  new(name,description,Schema(typeof(T)),readOnly);
 /// <summary>
 /// Starts from an empty ancestor set and turns the mutable JsonObject tree into an immutable
 /// JsonElement.
 /// </summary>
 public static JsonElement Schema(Type type)=>JsonSerializer.SerializeToElement(Build(type,[]));
 static JsonObject Build(Type input,HashSet<Type> ancestors)
 {var type=Nullable.GetUnderlyingType(input)??input;
// A nullable value type becomes anyOf of the underlying schema and null. For example, int? gives
// anyOf [{type:integer},{type:null}].
if(Nullable.GetUnderlyingType(input)!=null)
  return new(){["anyOf"]=new JsonArray(Build(type,ancestors),new JsonObject{["type"]="null"})};
if(type==typeof(string)||type==typeof(char))return new(){["type"]="string"};
if(type==typeof(byte[]))return new(){["type"]="string",["contentEncoding"]="base64"};
if(type==typeof(bool))return new(){["type"]="boolean"};
if(type==typeof(DateTime)||type==typeof(DateTimeOffset))return new(){["type"]="string",["format"]="date-time"};
// Enum values are listed by their declared member names, with no camel-casing, matching string
// enum serialization by name.
if(type.IsEnum)return new(){["type"]="string",["enum"]=new JsonArray(Enum.GetNames(type).Select(s=>(JsonNode)s).ToArray())};
if(type==typeof(int)||type==typeof(long)||type==typeof(uint)||type==typeof(short))
return new(){["type"]="integer"};
if(type==typeof(double)||type==typeof(float)||type==typeof(decimal))return new(){["type"]="number"};
// Runs after the byte[] check, so byte arrays stay base64 strings and never become integer arrays.
if(type.IsArray)return new(){["type"]="array",["items"]=Build(type.GetElementType()!,ancestors)};
if(type.IsGenericType&&(type.GetGenericTypeDefinition()==typeof(Dictionary<,>)||
 type.GetGenericTypeDefinition()==typeof(IDictionary<,>)||
 type.GetGenericTypeDefinition()==typeof(IReadOnlyDictionary<,>)))
{
 // JSON object keys are always strings, so a dictionary keyed by any other type cannot be
 // described and is rejected.
 if(type.GetGenericArguments()[0]!=typeof(string))
  throw new InvalidOperationException("Request dictionary keys must be strings.");
 return new(){["type"]="object",["additionalProperties"]=Build(type.GetGenericArguments()[1],ancestors)};
}
if(type.IsGenericType)
{
 var definition=type.GetGenericTypeDefinition();
 // Only List<> and IReadOnlyList<> are treated as arrays; other generic types fall through and are
 // described by their properties.
 if(definition==typeof(List<>)||definition==typeof(IReadOnlyList<>))
  return new(){["type"]="array",["items"]=Build(type.GetGenericArguments()[0],ancestors)};
}
// ancestors holds only the types on the current path from the root. A type that contains itself
// throws, while two sibling properties of the same type are fine.
if(ancestors.Contains(type))
 throw new InvalidOperationException("Recursive request schemas need explicit modelling.");

 // Each nested level gets its own copy, so leaving a branch needs no cleanup.
 var next=new HashSet<Type>(ancestors){type};
var properties=new JsonObject();var required=new JsonArray();
// The public constructor with the most parameters is taken as the source of required fields. For a
// positional record this is the primary constructor. With no public constructor, nothing is
// required.
var ctor=type.GetConstructors().OrderByDescending(c=>c.GetParameters().Length).FirstOrDefault()
 ?.GetParameters()??[];
        var nullability=new NullabilityInfoContext();
        // Init-only record properties count as writable. Only JsonIgnore with Always excludes a
        // property; other ignore conditions still leave it in the schema.
        foreach(var p in type.GetProperties(BindingFlags.Public|BindingFlags.Instance)
  .Where(p=>p.CanWrite&&p.GetCustomAttribute<JsonIgnoreAttribute>()?.Condition!=JsonIgnoreCondition.Always))
{var name=p.GetCustomAttribute<JsonPropertyNameAttribute>()?.Name??JsonNamingPolicy.CamelCase.ConvertName(p.Name);
 var schema=Build(p.PropertyType,next);
 if(!p.PropertyType.IsValueType&&
  nullability.Create(p).WriteState==NullabilityState.Nullable)
  schema=new(){["anyOf"]=new JsonArray(schema,new JsonObject{["type"]="null"})};
 // The field-specific blocks below run after the null wrap, so their keywords land on the outer
 // schema object for wrapped properties.
 if(p.DeclaringType==typeof(RunCosts)&&p.Name==nameof(RunCosts.FormColours))
  schema["description"]=
   "Optional operator-reviewed output-form map. When present it replaces ColourSidesPerRun. Obtain planFingerprint and numbered forms from jobs.estimate, review all forms including marks, and list each colour form once; unlisted forms are mono. Copy artworkSha256 as well as planFingerprint for a new reviewed map. Bound maps reject changed artwork even at the same geometry. Legacy maps without artworkSha256 remain geometry-only; quotation creation requires a bound map or deliberate whole-run count. Colour classification remains manual.";
if(p.DeclaringType==typeof(FormColourMap)&&p.Name==nameof(FormColourMap.ArtworkSha256))
 schema["description"]=
  "Exact artwork hash returned by jobs.estimate. Copy it for a new manual review; omitting it retains legacy geometry-only behavior. The service independently obtains the actual source hash.";
if(p.DeclaringType==typeof(FormColourMap)&&p.Name==nameof(FormColourMap.PlanFingerprint))
{schema["description"]=
  "Exact lower-case SHA-256 plan fingerprint returned in formColourPlan by jobs.estimate; not a PDF artwork hash.";
 // Accepts exactly 64 lower-case hex characters; upper-case hex fails the pattern.
 schema["pattern"]="^[0-9a-f]{64}$";}
 if(p.DeclaringType==typeof(FormColourMap)&&p.Name==nameof(FormColourMap.ColourFormNumbers))
 {schema["description"]="Unique 1-based output PDF form numbers classified as colour. Empty means all mono. Combined turn/tumble forms charge two impressions; other forms one.";
 // Duplicates are rejected, and each form number must be at least 1 because numbering is
 // one-based.
 schema["uniqueItems"]=true;schema["maxItems"]=20000;
 schema["items"]!["minimum"]=1;}
 if(p.DeclaringType==typeof(QuotationTerms)&&p.Name==nameof(QuotationTerms.PricingMode))
  schema["description"]=
   "MarkupOnCost (default) adds markup to cost. TargetGrossMargin divides rounded cost by one minus the target percent; the target applies BEFORE discount. Use only the selected mode's percentage. No net-profit or tax-treatment claim.";
if(p.DeclaringType==typeof(QuotationTerms)&&p.Name==nameof(QuotationTerms.TargetGrossMarginPercent))
{schema["description"]=
  "Used only in TargetGrossMargin mode. Target goods gross margin before discount, at least zero and strictly less than 100; set markupPercent to zero. Discount can reduce or eliminate realized margin; delivery and tax are excluded from goods profit.";
 // The bound of 100 is exclusive: 99.5 passes and 100 fails. This keeps the divisor of one minus
 // the percent above zero.
 schema["minimum"]=0;schema["exclusiveMaximum"]=100;}
if(p.DeclaringType==typeof(QuotationTerms)&&p.Name==nameof(QuotationTerms.MarkupPercent))
  schema["description"]=
   "Percent added to rounded production cost in MarkupOnCost mode; set to zero in TargetGrossMargin mode. Markup and margin percentages have different denominators.";
 if(p.DeclaringType==typeof(PackageArgs)&&p.Name==nameof(PackageArgs.FinishingRecordArtifactId))
  schema["description"]=
   "Optional same-job artifact ID with role finishing-retained, created by finishing.create. Packages its verified exact plan/PDF, including stale history. Do not also supply production.finishing. No physical approval is inferred.";
if(p.DeclaringType==typeof(LayoutSettings)&&p.Name==nameof(LayoutSettings.SheetEdits))
{schema["description"]=
  "Optional ordered edits after imposition. Source pages remain unchanged. Artwork/PlacedItems transforms precede WholeSheet edits; whole-sheet edits include marks. Targets use one-based output-side/placement-slot numbers. The physical press paper remains fixed. Included in layout, approval, finishing and form-colour fingerprints; edits require fresh output review. Null preserves legacy behavior.";
 schema["anyOf"]![0]!["maxItems"]=100;}
if(p.DeclaringType==typeof(SheetEdit))
{
 // Every SheetEdit property gets a description; names not listed fall back to the generic text.
 schema["description"]=p.Name switch
 {
  nameof(SheetEdit.Target)=>
   "Artwork transforms every occupied placement on selected sides; PlacedItems transforms selected slots; WholeSheet transforms artwork and printed marks together. Source PDFs remain unchanged.",
  nameof(SheetEdit.Sides)=>
   "All output sides, paired Fronts/Backs, or explicit Range. Backs is unavailable on an unpaired layout. Combined turn/tumble forms are single output forms, not separate back pages.",
  nameof(SheetEdit.Range)=>
   "One-based output-side selection, for example 1,3..5. Set Sides to Range when explicit. Otherwise use all.",
  nameof(SheetEdit.Slots)=>
   "One-based occupied placement-slot selection on each selected side. Only PlacedItems accepts an explicit selection; otherwise use all. Missing/blank-only selections hold.",
  nameof(SheetEdit.Operation)=>
   "Artwork/PlacedItems: shift, rotate, scale. WholeSheet also supports text, mask and complete reviewed draw-page/standardise settings when physical paper dimensions stay unchanged. Page count/order changes and physical resizing hold.",
  nameof(SheetEdit.A)=>
   "Shift: horizontal mm (positive right). Rotate: 0,90,180,270 clockwise degrees about centre. Scale: 0.1–1000 percent. Text/mask: left mm. Geometry records use Text and zero numeric overrides.",
  nameof(SheetEdit.B)=>"Shift: vertical mm (positive down). Text/mask: top mm. Zero when unused.",
  nameof(SheetEdit.C)=>"Mask width in mm. Zero when unused.",
  nameof(SheetEdit.D)=>"Mask height in mm. Zero when unused.",
  nameof(SheetEdit.Text)=>
   "Whole-sheet text or complete versioned draw-page/standardise JSON. Empty for transforms and masks; no external file or script execution.",
  nameof(SheetEdit.Option)=>"Whole-sheet text size in points, 4–144; zero selects 10 pt. Zero for other supported operations.",
  _=>"Explicit renravik editing setting."
 };
 // Caps the length of the range and slot selection strings such as 1,3..5.
 switch(p.Name){case nameof(SheetEdit.Range):case nameof(SheetEdit.Slots):
  schema["maxLength"]=8192;break;}
 if(p.Name==nameof(SheetEdit.Text))schema["maxLength"]=32768;
 // Bounds all four numeric operands to ±10000. Narrower per-operation limits are described in text
 // only, not enforced by the schema.
 switch(p.Name){case nameof(SheetEdit.A):case nameof(SheetEdit.B):case nameof(SheetEdit.C):case nameof(SheetEdit.D):
 schema["minimum"]=-10000;schema["maximum"]=10000;break;}
 // Restricts Operation to the seven lower-case operation names.
 if(p.Name==nameof(SheetEdit.Operation))
  schema["enum"]=new JsonArray("shift","rotate","scale","text","mask","draw-page","standardise");
}
 properties[name]=schema;
 // Matches property to constructor parameter ignoring case, since record parameters and properties
 // share a name that may differ only in case.
 var argument=ctor.FirstOrDefault(x=>string.Equals(x.Name,p.Name,StringComparison.OrdinalIgnoreCase));
 if(argument!=null&&!argument.HasDefaultValue)required.Add(name);
}
// additionalProperties false rejects unknown fields; required may be an empty array when every
// parameter has a default.
return new(){["type"]="object",["properties"]=properties,
 ["required"]=required,["additionalProperties"]=false};
}
}
