/*
 * Sets up JsonSchema.Net schema generation so data-annotation and description attributes, required
 * members and TimeSpan values show up in generated schemas. RegisterAll adds the attribute
 * handlers to the library's global AttributeHandler list, registers a custom format and the
 * discriminator keyword, and puts a required-property refiner and a TimeSpan generator into the
 * shared Configuration. Each handler turns one attribute on a member into intents, which the
 * library later writes out as keywords such as title, minimum or pattern. The refiner and
 * generator act only on generation that uses Configuration, and none of this takes effect until
 * RegisterAll has run.
 */
using Json.Schema;
using Json.Schema.Generation;
using Json.Schema.Generation.Generators;
using Json.Schema.Generation.Intents;
using System.ComponentModel;
using System.ComponentModel.DataAnnotations;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Text.Json;
using DescriptionAttribute = System.ComponentModel.DescriptionAttribute;
using MaxLengthAttribute = System.ComponentModel.DataAnnotations.MaxLengthAttribute;
using MinLengthAttribute = System.ComponentModel.DataAnnotations.MinLengthAttribute;
using RequiredAttribute = System.ComponentModel.DataAnnotations.RequiredAttribute;

namespace CynoDex.Configuration.Schema;

public static class DefaultValidators
{
    /// <summary>
    /// Both properties expose Configuration's own lists; RegisterAll adds the refiner and generator
    /// through them.
    /// </summary>
    public static List<ISchemaRefiner> DefaultRefiners { get => Configuration.Refiners; }
    public static List<ISchemaGenerator> DefaultGenerators { get => Configuration.Generators; }

    /// <summary>
    /// Calling this again adds no second refiner or generator because of the type checks below.
    /// </summary>
    public static void RegisterAll()
    {
        AttributeHandler.AddHandler<DisplayNameAttributeHandler>();
        AttributeHandler.AddHandler<DescriptionAttributeHandler>();
        AttributeHandler.AddHandler<RangeAttributeHandler>();
        AttributeHandler.AddHandler<UIHintAttributeHandler>();
        AttributeHandler.AddHandler<RegularExpressionAttributeHandler>();
        AttributeHandler.AddHandler<MinLengthAttributeHandler>();
        AttributeHandler.AddHandler<MaxLengthAttributeHandler>();
        AttributeHandler.AddHandler<RequiredAttributeHandler>();
        AttributeHandler.AddHandler<RequiredMemberAttributeHandler>();
        AttributeHandler.AddHandler<StringLengthAttributeHandler>();
        AttributeHandler.AddHandler<EmailAddressAttributeHandler>();
        AttributeHandler.AddHandler<UrlAttributeHandler>();
        // Registers the format so a schema's format value "humantimespan" resolves to the regex
        // format defined below.
        Formats.Register(HumanTimeSpanFormat);
        // Lets schemas that contain a discriminator keyword be read into DiscriminatorKeyword.
        SchemaKeywordRegistry.Register<Keywords.DiscriminatorKeyword>();

        // Checked by type so repeated RegisterAll calls keep a single instance in the list; the
        // generator check below works the same way.
        if (!DefaultRefiners.OfType<CustomRequiredRefiner>().Any())
            DefaultRefiners.Add(new CustomRequiredRefiner());

        if (!DefaultGenerators.OfType<TimeSpanSchemaGenerator>().Any())
            DefaultGenerators.Add(new TimeSpanSchemaGenerator());
    }

    /// <summary>
    /// Shared by EffortlessSchema.FromType and by the refiner and generator lists above.
    /// </summary>
    public static SchemaGeneratorConfiguration Configuration { get; } = new SchemaGeneratorConfiguration
    {
        // note: or else it resrtucts the original types order :(
        Optimize = false,
    };

    /// <summary>
    /// Regex made up to support human readable timespans such as 2d, 4h, 1m, 13s, 85ms
    /// </summary>
    public static readonly Format HumanTimeSpanFormat = new RegexFormat("humantimespan", "^(?:(\\d+)d)?(?:(\\d+)h)?(?:(\\d+)m)?(?:(\\d+)s)?(?:(\\d+)ms)?$");
}

/// <summary>
/// Emits the display name as the schema's title.
/// </summary>
internal sealed class DisplayNameAttributeHandler : IAttributeHandler<DisplayNameAttribute>
{
    public void AddConstraints(SchemaGenerationContextBase context, Attribute attribute)
    {
        var displayNameAttribute = (DisplayNameAttribute)attribute;
        context.Intents.Add(new TitleIntent(displayNameAttribute.DisplayName));
    }
}

internal sealed class DescriptionAttributeHandler : IAttributeHandler<DescriptionAttribute>
{
    public void AddConstraints(SchemaGenerationContextBase context, Attribute attribute)
    {
        var descriptionAttribute = (DescriptionAttribute)attribute;
        context.Intents.Add(new DescriptionIntent(descriptionAttribute.Description));
    }
}

/// <summary>
/// Turns [Range] into minimum and maximum, dropping any bound that ToDecimal cannot convert.
/// </summary>
internal sealed class RangeAttributeHandler : IAttributeHandler<RangeAttribute>
{
    public void AddConstraints(SchemaGenerationContextBase context, Attribute attribute)
    {
        var rangeAttribute = (RangeAttribute)attribute;

        // all attribute values are always supposed to come with the original type set
        if (ToDecimal(rangeAttribute.Minimum) is { } minVal)
        {
            // For example [Range(0, double.MaxValue)] yields minimum 0 and no maximum, since
            // double.MaxValue lies beyond decimal's range.
            context.Intents.Add(new MinimumIntent(minVal));
        }

        if (ToDecimal(rangeAttribute.Maximum) is { } maxVal)
        {
            context.Intents.Add(new MaximumIntent(maxVal));
        }
    }

    /// <summary>
    /// int and long convert exactly. A double or float outside decimal's range, such as
    /// double.MaxValue, gives null, so the bound is left out. Anything else is parsed from its
    /// string form, so "5" gives 5 and null or "abc" gives null.
    /// </summary>
    internal static decimal? ToDecimal(object number) => number switch
    {
        int val => val,
        long val => val,
        double val => val is > (double)decimal.MinValue and < (double)decimal.MaxValue ? (decimal)val : null,
        float val => val is > (float)decimal.MinValue and < (float)decimal.MaxValue ? (decimal)val : null,
        _ => decimal.TryParse(number?.ToString(), out var result) ? result : null,
    };
}

/// <summary>
/// The hint text goes into the description, the same keyword DescriptionAttributeHandler fills.
/// </summary>
internal sealed class UIHintAttributeHandler : IAttributeHandler<UIHintAttribute>
{
    public void AddConstraints(SchemaGenerationContextBase context, Attribute attribute)
    {
        var uiHintAttribute = (UIHintAttribute)attribute;
        context.Intents.Add(new DescriptionIntent(uiHintAttribute.UIHint));
    }
}

/// <summary>
/// Copies the attribute's regex verbatim into the pattern keyword.
/// </summary>
internal sealed class RegularExpressionAttributeHandler : IAttributeHandler<RegularExpressionAttribute>
{
    public void AddConstraints(SchemaGenerationContextBase context, Attribute attribute)
    {
        var regexAttribute = (RegularExpressionAttribute)attribute;
        context.Intents.Add(new PatternIntent(regexAttribute.Pattern));
    }
}

internal sealed class MinLengthAttributeHandler : IAttributeHandler<MinLengthAttribute>
{
    public void AddConstraints(SchemaGenerationContextBase context, Attribute attribute)
    {
        var minLengthAttribute = (MinLengthAttribute)attribute;
        context.Intents.Add(new MinLengthIntent((uint)minLengthAttribute.Length));
    }
}

internal sealed class MaxLengthAttributeHandler : IAttributeHandler<MaxLengthAttribute>
{
    public void AddConstraints(SchemaGenerationContextBase context, Attribute attribute)
    {
        var maxLengthAttribute = (MaxLengthAttribute)attribute;
        context.Intents.Add(new MaxLengthIntent((uint)maxLengthAttribute.Length));
    }
}

internal sealed class RequiredAttributeHandler : IAttributeHandler<RequiredAttribute>
{
    public void AddConstraints(SchemaGenerationContextBase context, Attribute attribute)
    {
        // The list is empty here; the names of required properties are gathered by
        // CustomRequiredRefiner on the containing object's schema.
        context.Intents.Add(new RequiredIntent([]));
    }
}

/// <summary>
/// RequiredMemberAttribute marks members declared with the C# required modifier, so they are
/// treated like [Required].
/// </summary>
internal sealed class RequiredMemberAttributeHandler : IAttributeHandler<RequiredMemberAttribute>
{
    public void AddConstraints(SchemaGenerationContextBase context, Attribute attribute)
    {
        context.Intents.Add(new RequiredIntent([]));
    }
}

internal sealed class StringLengthAttributeHandler : IAttributeHandler<StringLengthAttribute>
{
    public void AddConstraints(SchemaGenerationContextBase context, Attribute attribute)
    {
        var stringLengthAttribute = (StringLengthAttribute)attribute;
        // [StringLength(50)] gives minLength 0, from the attribute's default MinimumLength, and
        // maxLength 50.
        context.Intents.Add(new MinLengthIntent((uint)stringLengthAttribute.MinimumLength));
        context.Intents.Add(new MaxLengthIntent((uint)stringLengthAttribute.MaximumLength));
    }
}

internal sealed class EmailAddressAttributeHandler : IAttributeHandler<EmailAddressAttribute>
{
    public void AddConstraints(SchemaGenerationContextBase context, Attribute attribute)
    {
        context.Intents.Add(new FormatIntent(Formats.Email));
    }
}

internal sealed class UrlAttributeHandler : IAttributeHandler<UrlAttribute>
{
    public void AddConstraints(SchemaGenerationContextBase context, Attribute attribute)
    {
        context.Intents.Add(new FormatIntent(Formats.Uri));
    }
}

/// <summary>
/// Collects each public property of an object type that carries [Required] or the required modifier
/// into that object's required list.
/// </summary>
internal class CustomRequiredRefiner : ISchemaRefiner
{
    /// <summary>
    /// Attributes are matched by full type name rather than by type identity.
    /// </summary>
    private const string ScmdaRequiredFullName = "System.ComponentModel.DataAnnotations.RequiredAttribute";
    private const string SrcsRequiredFullName = "System.Runtime.CompilerServices.RequiredMemberAttribute";

    /// <summary>
    /// Runs only for contexts whose intents already mark the schema as an object.
    /// </summary>
    public bool ShouldRun(SchemaGenerationContextBase context)
    {
        return context.Intents
            .OfType<TypeIntent>()
            .Where(x => x.Type == SchemaValueType.Object)
            .Any();
    }

    public void Run(SchemaGenerationContextBase context)
    {
        // Type.GetProperties() returns public properties only, so a required non-public property
        // is never listed.
        var requiredProps = context.Type.GetProperties()
            .Where(prop => prop.GetCustomAttributes().Any(attr =>
            {
                return attr.GetType().FullName switch
                {
                    ScmdaRequiredFullName => true,
                    SrcsRequiredFullName => true,
                    _ => false
                };
            }))
            .ToArray();

        // With no required properties, no RequiredIntent is added at all.
        if (requiredProps.Length == 0)
            return;

        // Reuses the first RequiredIntent already present, so names merge into one required list
        // instead of a second keyword.
        var requiredIntent = context.Intents.OfType<RequiredIntent>().FirstOrDefault();
        if (requiredIntent is null)
        {
            requiredIntent = new RequiredIntent([]);
            context.Intents.Add(requiredIntent);
        }

        foreach (var propertyInfo in requiredProps)
        {
            // Names go through the configuration's PropertyNameResolver so entries match the keys
            // used under properties; the Contains check keeps a name listed once even if an
            // earlier step already added it.
            var property = SchemaGeneratorConfiguration.Current.PropertyNameResolver(propertyInfo)!;
            if (!requiredIntent.RequiredProperties.Contains(property))
                requiredIntent.RequiredProperties.Add(property);
        }
    }
}

internal class TimeSpanSchemaGenerator : ISchemaGenerator
{
    public bool Handles(Type type) => type == typeof(TimeSpan);

    public void AddConstraints(SchemaGenerationContextBase context)
    {
        context.Intents.Add(new TypeIntent(SchemaValueType.String));
        // The pattern repeats HumanTimeSpanFormat's regex, so the value is checked even where
        // format is only an annotation, and the two strings need to change together. Units must
        // come in d, h, m, s, ms order: "1h30m" matches, "30m1h" does not, and "85ms" matches
        // through the ms group once the m group backtracks. Every part is optional, so an empty
        // string matches as well.
        context.Intents.Add(new PatternIntent("^(?:(\\d+)d)?(?:(\\d+)h)?(?:(\\d+)m)?(?:(\\d+)s)?(?:(\\d+)ms)?$"));
        context.Intents.Add(new FormatIntent(DefaultValidators.HumanTimeSpanFormat));
    }
}
