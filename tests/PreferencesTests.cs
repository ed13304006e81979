using System;
using LanneDor.ObdeVo;
using PX.Common;
using PX.Data;
using PX.Objects.AR;
using Xunit;

public class PreferencesTests
{
    static ARSetupMaint Open(string company, params string[] roles)
    {
        PXContext.SignIn(company, "someone", roles);
        var graph = PXGraph.CreateInstance<ARSetupMaint>();
        graph.Setup.Current = graph.Setup.Select().TopFirst;
        return graph;
    }

    [Fact]
    public void OnlyTheSetupUserOfTheSandboxSeesAndEditsTheFields()
    {
        var setup = Open(Sandbox.Company, "LanneDor Setup");
        Assert.True(PXUIFieldAttribute.IsVisible(setup.Setup.Cache, setup.Setup.Current, "UsrDPConnectionReference"));
        Assert.True(PXUIFieldAttribute.IsEnabled(setup.Setup.Cache, setup.Setup.Current, "UsrDPEnabled"));
        var other = Open(Sandbox.Company, "LanneDor Payments");
        Assert.False(PXUIFieldAttribute.IsVisible(other.Setup.Cache, other.Setup.Current, "UsrDPEnabled"));
        Assert.False(PXUIFieldAttribute.IsEnabled(other.Setup.Cache, null, "UsrDPConnectionReference"));
        var company = Open("Other Company", "LanneDor Setup");
        Assert.Null(PXUIFieldAttribute.IsVisible(company.Setup.Cache, company.Setup.Current, "UsrDPEnabled"));
    }

    [Fact]
    public void SetupUserSavesReferenceAndFlag()
    {
        var reference = Guid.NewGuid();
        Sandbox.Setup(true, reference);
        var saved = Open(Sandbox.Company, "LanneDor Setup").Setup.Current.GetExtension<LanneDorARSetup>();
        Assert.Equal(reference, saved.UsrDPConnectionReference);
        Assert.True(saved.UsrDPEnabled);
        Sandbox.Setup(true, Sandbox.Connection);
    }

    [Fact]
    public void SaveRefusesAnotherUsersChangeAndEnablingWithoutReference()
    {
        Sandbox.Setup(false, null);
        var other = Open(Sandbox.Company, "LanneDor Payments");
        other.Actions["Save"].Press();
        other.Setup.Cache.SetValueExt<LanneDorARSetup.usrDPConnectionReference>(other.Setup.Current, Sandbox.Connection);
        Assert.Equal("Only LanneDor Setup may change the sandbox connection.", Assert.Throws<PXException>(() => other.Actions["Save"].Press()).Message);
        var setup = Open(Sandbox.Company, "LanneDor Setup");
        setup.Setup.Cache.SetValueExt<LanneDorARSetup.usrDPEnabled>(setup.Setup.Current, true);
        Assert.StartsWith("Configure the public LanneDor connection reference", Assert.Throws<PXException>(() => setup.Actions["Save"].Press()).Message);
        Assert.Null(Sandbox.Scalar("SELECT UsrDPConnectionReference FROM ARSetup WHERE CompanyName = @p", Sandbox.Company) as Guid?);
        Sandbox.Setup(true, Sandbox.Connection);
    }
}
