using ObmeNo.Core;
using ObmeNo.Models.AppConnect;
using ObmeNo.Models.Data;
using Xunit;

namespace ObmeNo.Tests.Core;

public class ConnectorVariableResolverTests
{
    private static ConnectorVariable Variable(string key, string type, string? value, string? showIfKey = null, string showIfValue = "", string op = "equals") => new()
    {
        ConnectorId = 1, AttributeKey = key, TypeName = type, Caption = key, Value = value,
        Visibility = showIfKey == null ? null : new ConnectorVariableVisibility
        {
            Match = "all",
            Conditions = [new ConnectorVariableVisibilityCondition { ConfigurationKey = showIfKey, Operator = op, Value = showIfValue }]
        }
    };

    private static ConnectorVariableResolver Resolver(params ConnectorVariable[] variables) => new(new ConnectorDto
    {
        Id = 1, Token = "t", Name = "c", LogLevel = "Information", Type = "T", CronExpression = "", Variables = [.. variables]
    });

    [Theory]
    [InlineData("tcp", "equals", 9000)]
    [InlineData("serial", "equals", 1)]
    [InlineData("serial", "notEquals", 9000)]
    [InlineData("tcp", "unknown", 1)]
    public void AVariableHiddenByItsConditionsResolvesToTheFallback(string mode, string op, int expected)
    {
        var resolver = Resolver(
            Variable("mode", "String", mode),
            Variable("port", "Int32", "9000", "mode", op == "notEquals" ? "tcp-server" : "tcp", op));

        Assert.Equal(expected, resolver.ResolveInt("port", 1));
    }

    [Fact]
    public void HidingAControllerHidesWhatDependsOnItAndCyclesHideBoth()
    {
        var resolver = Resolver(
            Variable("enabled", "Boolean", "no"),
            Variable("mode", "String", "tcp", "enabled", "true"),
            Variable("port", "Int32", "9000", "mode", "tcp"),
            Variable("a", "String", "x", "b", "x"),
            Variable("b", "String", "x", "a", "x"));

        Assert.False(resolver.IsActive("mode"));
        Assert.Equal(1, resolver.ResolveInt("port", 1));
        Assert.Null(resolver.ResolveString("a", null));
        Assert.False(resolver.IsActive("b"));
    }

    [Fact]
    public void OverridesAreNormalisedAndUnparseableOnesFallBack()
    {
        var resolver = Resolver(
            Variable("flag", "Boolean", "' yes '"),
            Variable("count", "Int32", "lots"),
            Variable("name", "String", "\"quoted\""),
            Variable("blank", "String", " "));

        Assert.True(resolver.ResolveBool("flag"));
        Assert.Equal(5, resolver.ResolveInt("count", 5));
        Assert.Equal("quoted", resolver.ResolveString("name", null));
        Assert.Equal("fb", resolver.ResolveString("blank", "fb"));
        Assert.True(resolver.HasExplicitBlankOverride("blank"));
    }
}
