// Stands in for the phone's contact store and its contact provisioning, over DEVICE/contacts.vcf.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using FolkerKinzel.VCards;
using FolkerKinzel.VCards.Enums;
using FolkerKinzel.VCards.Extensions;
using FolkerKinzel.VCards.Models;
using FolkerKinzel.VCards.Models.Properties;
using Windows.ApplicationModel.Contacts;
using Windows.Storage.Streams;

namespace Windows.ApplicationModel.Contacts
{
    public static class ContactManager
    {
        /// <summary>
        /// Hands back a completed Task with a new store whose contacts come from
        /// DEVICE/contacts.vcf, where WinRT's RequestStoreAsync returns an IAsyncOperation.
        /// </summary>
        public static Task<ContactStore> RequestStoreAsync() => Task.FromResult(new ContactStore());
    }

    public sealed class ContactStore
    {
        internal static string FilePath => Path.Combine(WindowsPhone.Device.Folder, "contacts.vcf");

        /// <summary>
        /// Each call reads the vCard file anew into new Contact objects, and a missing file gives
        /// an empty list.
        /// </summary>
        public Task<IReadOnlyList<Contact>> FindContactsAsync()
        {
            return Task.Run<IReadOnlyList<Contact>>(() =>
                File.Exists(FilePath) ? Vcf.Load(FilePath).Where(c => c != null).Select(ToContact).ToList() : new List<Contact>());
        }

        /// <summary>The properties that are there and not empty.</summary>
        internal static IEnumerable<T> Of<T>(IEnumerable<T> properties) where T : VCardProperty
        {
            return (properties ?? Enumerable.Empty<T>()).Where(p => p != null && !p.IsEmpty);
        }

        static Contact ToContact(VCard card)
        {
            var contact = new Contact();
            Name name = Of(card.NameViews).FirstOrDefault()?.Value;
            if (name != null)
            {
                contact.LastName = Join(name.Surnames, " ");
                contact.FirstName = Join(name.Given, " ");
                contact.MiddleName = Join(name.Given2, " ");
                contact.HonorificNamePrefix = Join(name.Prefixes, " ");
                contact.HonorificNameSuffix = Join(name.Suffixes, " ");
            }
            else
            {
                contact.FirstName = Of(card.DisplayNames).FirstOrDefault()?.Value.Trim() ?? "";
            }

            foreach (DateAndOrTimeProperty p in Of(card.BirthDayViews))
            {
                AddDate(contact, ContactDateKind.Birthday, p.Value);
            }
            foreach (DateAndOrTimeProperty p in Of(card.AnniversaryViews))
            {
                AddDate(contact, ContactDateKind.Anniversary, p.Value);
            }
            foreach (AddressProperty p in Of(card.Addresses))
            {
                contact.Addresses.Add(new ContactAddress
                {
                    Kind = KindOf(p, ContactAddressKind.Home, ContactAddressKind.Work, ContactAddressKind.Other),
                    StreetAddress = Join(p.Value.Street, ", "),
                    Locality = Join(p.Value.Locality, ", "),
                    Region = Join(p.Value.Region, ", "),
                    PostalCode = Join(p.Value.PostalCode, ", "),
                    Country = Join(p.Value.Country, ", ")
                });
            }
            foreach (TextProperty p in Of(card.Phones))
            {
                Tel? type = p.Parameters.PhoneType;
                // Fax and pager numbers become Other, because this ContactPhoneKind has only four
                // values, while the WinRT one also has Pager, BusinessFax, HomeFax and Company.
                ContactPhoneKind kind = type.IsSet(Tel.Cell) ? ContactPhoneKind.Mobile
                    : type.IsSet(Tel.Fax) || type.IsSet(Tel.Pager) ? ContactPhoneKind.Other
                    : string.Equals(Label(card, p.Group), "Company", StringComparison.OrdinalIgnoreCase) ? ContactPhoneKind.Work
                    : KindOf(p, ContactPhoneKind.Home, ContactPhoneKind.Work, ContactPhoneKind.Other);
                contact.Phones.Add(new ContactPhone { Kind = kind, Number = p.Value });
            }
            foreach (TextProperty p in Of(card.EMails))
            {
                contact.Emails.Add(new ContactEmail
                {
                    Kind = KindOf(p, ContactEmailKind.Personal, ContactEmailKind.Work, ContactEmailKind.Other),
                    Address = p.Value
                });
            }

            OrgProperty org = Of(card.Organizations).FirstOrDefault();
            TextProperty title = Of(card.Titles).FirstOrDefault();
            string office = NonStandard(card, "X-MICROSOFT-OFFICELOC").FirstOrDefault()?.Value
                ?? org?.Value.Units?.FirstOrDefault(u => !string.IsNullOrWhiteSpace(u));
            if (org != null || title != null || office != null)
            {
                contact.JobInfo.Add(new ContactJobInfo
                {
                    CompanyName = org?.Value.Name ?? "",
                    Title = title?.Value ?? "",
                    Office = office ?? ""
                });
            }

            foreach (TextProperty p in Of(card.Urls))
            {
                string value = p.Value.Trim();
                if (!value.StartsWith("/") && Uri.TryCreate(value, UriKind.Absolute, out Uri uri))
                {
                    contact.Websites.Add(new ContactWebsite { Uri = uri });
                }
            }
            foreach (RelationProperty p in Of(card.Relations))
            {
                string other = p.Value.ContactID?.String
                    ?? (p.Value.VCard == null ? null : Of(p.Value.VCard.DisplayNames).FirstOrDefault()?.Value);
                if (!string.IsNullOrWhiteSpace(other))
                {
                    contact.SignificantOthers.Add(new ContactSignificantOther { Name = other.Trim() });
                }
            }

            // Apple-style grouped properties: X-ABRELATEDNAMES, and X-ABDATE labelled by the X-ABLabel of its group.
            foreach (NonStandardProperty p in NonStandard(card, "X-ABRELATEDNAMES"))
            {
                contact.SignificantOthers.Add(new ContactSignificantOther { Name = p.Value.Trim() });
            }
            foreach (NonStandardProperty p in NonStandard(card, "X-ABDATE"))
            {
                Match m = Regex.Match(p.Value, @"^\s*(\d{4}|-)-?-?(\d{2})-?(\d{2})");
                if (!m.Success)
                {
                    continue;
                }
                string label = Label(card, p.Group);
                bool hasYear = m.Groups[1].Value != "-" && m.Groups[1].Value != "1604";
                contact.ImportantDates.Add(new ContactDate
                {
                    Kind = label != null && label.Contains("Anniversary", StringComparison.OrdinalIgnoreCase)
                        ? ContactDateKind.Anniversary
                        : ContactDateKind.Other,
                    Year = hasYear ? int.Parse(m.Groups[1].Value) : null,
                    Month = uint.Parse(m.Groups[2].Value),
                    Day = uint.Parse(m.Groups[3].Value)
                });
            }
            return contact;
        }

        static IEnumerable<NonStandardProperty> NonStandard(VCard card, string key)
        {
            return Of(card.NonStandards).Where(p => string.Equals(p.Key, key, StringComparison.OrdinalIgnoreCase));
        }

        /// <summary>The X-ABLabel of a property group, or null.</summary>
        static string Label(VCard card, string group)
        {
            return group == null ? null : Of(card.ABLabels)
                .FirstOrDefault(l => string.Equals(l.Group, group, StringComparison.OrdinalIgnoreCase))?.Value;
        }

        static void AddDate(Contact contact, ContactDateKind kind, DateAndOrTime value)
        {
            if (value.TryAsDateOnly(out DateOnly date))
            {
                contact.ImportantDates.Add(new ContactDate
                {
                    Kind = kind,
                    Year = value.HasYear ? date.Year : null,
                    Month = value.HasMonth ? (uint)date.Month : null,
                    Day = value.HasDay ? (uint)date.Day : null
                });
            }
        }

        static T KindOf<T>(VCardProperty property, T home, T work, T other)
        {
            PCl? propertyClass = property.Parameters.PropertyClass;
            return propertyClass.IsSet(PCl.Home) ? home : propertyClass.IsSet(PCl.Work) ? work : other;
        }

        static string Join(IEnumerable<string> parts, string separator)
        {
            return parts == null ? "" : string.Join(separator, parts.Where(s => !string.IsNullOrWhiteSpace(s)));
        }
    }

    /// <summary>
    /// Holds only these properties; the WinRT Contact also has Id, DisplayName, Notes and more,
    /// none of which exist in this stub.
    /// </summary>
    public sealed class Contact
    {
        public string FirstName { get; set; }
        public string LastName { get; set; }
        public string MiddleName { get; set; }
        public string HonorificNamePrefix { get; set; }
        public string HonorificNameSuffix { get; set; }
        public IList<ContactDate> ImportantDates { get; } = new List<ContactDate>();
        public IList<ContactAddress> Addresses { get; } = new List<ContactAddress>();
        public IList<ContactPhone> Phones { get; } = new List<ContactPhone>();
        public IList<ContactEmail> Emails { get; } = new List<ContactEmail>();
        public IList<ContactJobInfo> JobInfo { get; } = new List<ContactJobInfo>();
        public IList<ContactWebsite> Websites { get; } = new List<ContactWebsite>();
        public IList<ContactSignificantOther> SignificantOthers { get; } = new List<ContactSignificantOther>();
    }

    public enum ContactDateKind { Birthday, Anniversary, Other }

    /// <summary>
    /// Has no Description, unlike the WinRT ContactDate.
    /// </summary>
    public sealed class ContactDate
    {
        public ContactDateKind Kind { get; set; }
        public int? Year { get; set; }
        public uint? Month { get; set; }
        public uint? Day { get; set; }
    }

    public enum ContactAddressKind { Home, Work, Other }

    public sealed class ContactAddress
    {
        public ContactAddressKind Kind { get; set; }
        public string StreetAddress { get; set; }
        public string Locality { get; set; }
        public string Region { get; set; }
        public string PostalCode { get; set; }
        public string Country { get; set; }
    }

    public enum ContactPhoneKind { Home, Mobile, Work, Other }

    public sealed class ContactPhone
    {
        public ContactPhoneKind Kind { get; set; }
        public string Number { get; set; }
    }

    public enum ContactEmailKind { Personal, Work, Other }

    public sealed class ContactEmail
    {
        public ContactEmailKind Kind { get; set; }
        public string Address { get; set; }
    }

    public sealed class ContactJobInfo
    {
        public string CompanyName { get; set; }
        public string Title { get; set; }
        public string Office { get; set; }
    }

    public sealed class ContactWebsite
    {
        public Uri Uri { get; set; }
    }

    public sealed class ContactSignificantOther
    {
        public string Name { get; set; }
    }
}

namespace Windows.Phone.PersonalInformation.Provisioning
{
    public static class ContactPartnerProvisioningManager
    {
        /// <summary>
        /// Appends the cards to contacts.vcf as vCard 3.0 inside a Task, where the phone's
        /// ImportVcardToSystemAsync returns an IAsyncAction; input that parses to no cards leaves
        /// the file untouched.
        /// </summary>
        public static Task ImportVcardToSystemAsync(IInputStream stream)
        {
            Stream source = stream.AsStreamForRead();
            return Task.Run(() =>
            {
                string text;
                using (var reader = new StreamReader(source, Encoding.UTF8, true, 4096, leaveOpen: true))
                {
                    text = reader.ReadToEnd();
                }
                IReadOnlyList<VCard> cards = Vcf.Parse(text);
                if (cards.Count == 0)
                {
                    return;
                }
                foreach (VCard card in cards)
                {
                    KeepForVCard30(card);
                }

                string path = ContactStore.FilePath;
                Directory.CreateDirectory(Path.GetDirectoryName(path));
                string old = File.Exists(path) ? File.ReadAllText(path) : "";
                string separator = old.Length == 0 || old.EndsWith("\n") ? "" : "\r\n";
                VcfOpts options = VcfOpts.Default.Set(VcfOpts.WriteNonStandardProperties | VcfOpts.WriteNonStandardParameters);
                File.AppendAllText(path, separator + Vcf.AsString(cards, VCdVersion.V3_0, options: options));
            });
        }

        /// <summary>Keeps what FolkerKinzel would drop or invent when it writes vCard 3.0.</summary>
        static void KeepForVCard30(VCard card)
        {
            foreach (TextProperty email in ContactStore.Of(card.EMails))
            {
                PCl? propertyClass = email.Parameters.PropertyClass;
                var types = new List<KeyValuePair<string, string>>(email.Parameters.NonStandard ?? Enumerable.Empty<KeyValuePair<string, string>>());
                if (propertyClass.IsSet(PCl.Home))
                {
                    types.Add(new KeyValuePair<string, string>("TYPE", "HOME"));
                }
                if (propertyClass.IsSet(PCl.Work))
                {
                    types.Add(new KeyValuePair<string, string>("TYPE", "WORK"));
                }
                email.Parameters.NonStandard = types;
            }
            TextProperty displayName = ContactStore.Of(card.DisplayNames).FirstOrDefault();
            if (!ContactStore.Of(card.NameViews).Any() && displayName != null)
            {
                card.NameViews = new NameProperty(NameBuilder.Create().AddGiven(displayName.Value.Trim()).Build());
            }
        }
    }
}
