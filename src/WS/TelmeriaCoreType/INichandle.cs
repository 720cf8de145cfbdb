/*
 * Read-only contact record: personal name, organisation, postal address, phone, fax, email,
 * language, legal form, VAT number, an identifier and a creation date, exposed only through
 * getters.
 */
using System;

namespace Telmeria.WS.TelmeriaCoreType
{
	public interface INichandle
	{
		string City { get; }
		string Fax { get; }
		string Zip { get; }
		string Name { get; }
		string Firstname { get; }
		string Area { get; }
		string Country { get; }
		string Organisation { get; }
		string Phone { get; }
		string Email { get; }
		string Legalform { get; }
		string Language { get; }
		string State { get; }
		string CustomerZone { get; }
		string Address { get; }
		DateTime CreationDate { get; }
		string Id { get; }
		string Vat { get; }
	}
}
