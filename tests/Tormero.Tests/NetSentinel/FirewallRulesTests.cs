/*
 * Tests AddressBlocker's rule list, which Load reads back from storage, and RuleStore's program
 * rules. Each Add call validates its input, normalizes it, stores the rule and saves the whole
 * list, so a later Load sees exactly the rules added after the Clear. Bad input throws before
 * anything is added.
 */
using global::NetSentinel.Firewall;
using global::NetSentinel.Models;
using Xunit;

namespace Tormero.Tests.NetSentinel;

public class FirewallRulesTests
{
    [Fact]
    public void AddressBlockerKeepsAndReloadsEveryKindOfRule()
    {
        var rules = AddressBlocker.Load();
        // Clear empties only this list, and the next Add saves the list as it stands, which drops
        // rules from earlier runs.
        rules.Clear();
        var address = AddressBlocker.AddAddress(rules, AddressBlocker.WithPort("203.0.113.7", "443"));
        // Adding the same address and port again returns the existing rule instead of a duplicate.
        var again = AddressBlocker.AddAddress(rules, "203.0.113.7:443");
        AddressBlocker.AddAddress(rules, "Example.COM");
        AddressBlocker.AddAppAddress(rules, "/opt/app/bin/app", "198.51.100.9", "in");
        AddressBlocker.AddPortBlock(rules, " 8080 ");
        // The quotes around the path are removed.
        var program = AddressBlocker.AddApplication(rules, "\"/opt/other/run\"");

        Assert.Same(address, again);
        var loaded = AddressBlocker.Load();
        // A single IPv4 address is stored with a /32 range, while domain, port and application
        // rules carry no addresses, and the domain is lowercased and the port trimmed.
        Assert.Equal(
            ["address|203.0.113.7:443|203.0.113.7/32", "domain|example.com|", "app|198.51.100.9|198.51.100.9/32",
             "port|8080|", "application|/opt/other/run|"],
            loaded.Select(r => $"{r.Kind}|{r.Value}|{string.Join(",", r.Addresses)}"));
        Assert.Equal("in", loaded[2].Direction);
        Assert.Equal("/opt/app/bin/app", loaded[2].Program);

        // The rule is removed by the reloaded instance matched on its value, and the next Load no
        // longer has it.
        AddressBlocker.Remove(loaded, loaded.Single(r => r.Value == program.Value));
        Assert.DoesNotContain(AddressBlocker.Load(), r => r.Kind == AddressBlocker.ApplicationKind);
    }

    [Fact]
    public void AddressBlockerParsesPortsAndRefusesWhatIsNotATarget()
    {
        Assert.Equal(443, AddressBlocker.PortOf("203.0.113.7:443"));
        Assert.Equal(53, AddressBlocker.PortOf("[2001:db8::1]:53"));
        // An address with no port, including a range, gives 0.
        Assert.Equal(0, AddressBlocker.PortOf("2001:db8::1"));
        Assert.Equal(0, AddressBlocker.PortOf("10.0.0.0/8"));
        // An IPv6 address is bracketed before the port is added, and "any" leaves the address as
        // it is.
        Assert.Equal("[2001:db8::1]:80", AddressBlocker.WithPort("2001:db8::1", "80"));
        Assert.Equal("10.0.0.0/8", AddressBlocker.WithPort("10.0.0.0/8", "any"));

        var rules = new List<NetworkRule>();
        Assert.Throws<FormatException>(() => AddressBlocker.AddAddress(rules, "not a host!"));
        // A prefix of 33 is out of range for IPv4, and 70000 is above the highest port.
        Assert.Throws<FormatException>(() => AddressBlocker.AddAddress(rules, "10.0.0.0/33"));
        Assert.Throws<FormatException>(() => AddressBlocker.AddPortBlock(rules, "70000"));
        // A bare file name with no directory is refused as an application.
        Assert.Throws<ArgumentException>(() => AddressBlocker.AddApplication(rules, "app.exe"));
        // Refused input leaves the list unchanged.
        Assert.Empty(rules);
    }

    [Fact]
    public void RuleStoreKeepsProgramRulesWithTheirDirection()
    {
        var store = new RuleStore();
        var at = new DateTime(2026, 1, 2, 3, 4, 5, DateTimeKind.Utc);
        store.Save([new AppRule("/opt/app/bin/app", true, at) { Direction = "in" }]);

        var rule = Assert.Single(new RuleStore().Load());
        // A new store reads back a rule equal to the saved one, direction included.
        Assert.Equal(new AppRule("/opt/app/bin/app", true, at) { Direction = "in" }, rule);
    }
}
