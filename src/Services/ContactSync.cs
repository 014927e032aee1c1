using BranoMex.Models;

namespace BranoMex.Services;

/// <summary>
/// Joins this machine's contact list with the account's list on the relay.
/// </summary>
public static class ContactSync
{
    /// <summary>
    /// The union of both lists by Id. Where both hold a contact, the later change (ModifiedUtc)
    /// wins; a deletion is such a change. A null remote list counts as empty.
    /// </summary>
    public static List<Contact> Merge(List<Contact> local, List<Contact>? remote)
    {
        var byId = new Dictionary<string, Contact>();
        foreach (Contact contact in local.Concat(remote ?? new List<Contact>()))
        {
            if (!byId.TryGetValue(contact.Id, out Contact? kept) || contact.ModifiedUtc > kept.ModifiedUtc)
            {
                byId[contact.Id] = contact;
            }
        }
        return byId.Values.ToList();
    }

    /// <summary>
    /// False only when both lists hold the same contacts, field for field, in any order.
    /// </summary>
    public static bool Differs(List<Contact> a, List<Contact> b)
    {
        return a.Count != b.Count
            || a.Any(x => !b.Exists(y => Same(x, y)))
            || b.Any(y => !a.Exists(x => Same(x, y)));
    }

    private static bool Same(Contact x, Contact y)
    {
        return x.Id == y.Id && x.Name == y.Name && x.Group == y.Group && x.MacAddress == y.MacAddress
            && x.DeletedUtc == y.DeletedUtc && x.ModifiedUtc == y.ModifiedUtc;
    }
}
