/*
 * Holds a record with an id, a host and active and needs-update flags, saved and loaded as
 * name/value pairs through the StorableObject base; the names Store writes are the same keys
 * Restore recognizes.
 */
using System.Collections.Generic;
using System.Linq;
using System.Text;
using EvveVex.SmartDeployment.Engine.Common;
using EvveVex.SmartDeployment.Engine.Common.Validation;

namespace EvveVex.SmartDeployment.Templates.VasaProvider
{
	public class VasaServiceConfiguration : StorableObject, IWithValidation
	{
		public string Id { get; set; }

		public string Host { get; set; }

		public bool ActiveStatus { get; set; }

		public bool NeedUpdate { get; set; }

		/// <summary>
		/// Base fields are tried first; an unrecognized name returns false so the caller can hand
		/// the pair to another handler.
		/// </summary>
		public override bool Restore(string name, string value)
		{
			if (base.Restore(name, value))
			{
				return true;
			}

			switch (name)
			{
				case nameof(Id):
					Id = RestoreString(value);
					break;
				case nameof(Host):
					Host = RestoreString(value);
					break;
				case nameof(ActiveStatus):
					ActiveStatus = RestoreValue<bool>(value);
					break;
				case nameof(NeedUpdate):
					NeedUpdate = RestoreValue<bool>(value);
					break;
				default:
					return false;
			}

			return true;
		}

		public override void Store(StringBuilder storage)
		{
			base.Store(storage);
			StoreString(storage, nameof(Id), Id);
			StoreString(storage, nameof(Host), Host);
			StoreValue(storage, nameof(ActiveStatus), ActiveStatus);
			StoreValue(storage, nameof(NeedUpdate), NeedUpdate);
		}

		/// <summary>
		/// Always empty, so any values, nulls included, pass validation.
		/// </summary>
		public IEnumerable<ValidationResult> Validate()
		{
			return Enumerable.Empty<ValidationResult>();
		}
	}
}
