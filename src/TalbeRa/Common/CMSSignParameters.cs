/*
 * Holds the options for a CMS signing call: the authenticated and unauthenticated attribute lists,
 * whether the content is encapsulated, and the timestamp client settings. The constructor leaves
 * both attribute lists and the timestamp settings null and turns encapsulation on by default.
 */
using TalbeRa.Common;
using Org.BouncyCastle.Asn1;
using Org.BouncyCastle.Asn1.Cms;
using Org.BouncyCastle.Asn1.Ess;
using Org.BouncyCastle.Asn1.Nist;
using Org.BouncyCastle.Asn1.Pkcs;
using Org.BouncyCastle.Asn1.Tsp;
using Org.BouncyCastle.Asn1.X509;
using Org.BouncyCastle.Crypto;
using Org.BouncyCastle.Crypto.Digests;
using Org.BouncyCastle.Security;
using System;
using System.Collections;
using System.Collections.Generic;

namespace TalbeRa.Common
{
    internal class CMSSignParameters
    {
        public const bool EncapsulateContentDefault = true;

        private List<Org.BouncyCastle.Asn1.Cms.Attribute> _authenticatedAttributes;
        private List<Org.BouncyCastle.Asn1.Cms.Attribute> _unAuthenticatedAttributes;

        public IList<Org.BouncyCastle.Asn1.Cms.Attribute> AuthenticatedAttributes
        { 
            get => this._authenticatedAttributes; 
            // Stores a copy of the given list, so later changes to the caller's list do not reach
            // these parameters; the getter returns the stored list itself, so edits made through
            // it do. Null clears the list.
            set
            {
                if (value == null)
                {
                    _authenticatedAttributes = null;
                }
                else
                {
                    _authenticatedAttributes = new List<Org.BouncyCastle.Asn1.Cms.Attribute>(value);
                }
            }
        }
        public IList<Org.BouncyCastle.Asn1.Cms.Attribute> UnAuthenticatedAttributes
        {
            get => this._unAuthenticatedAttributes;
            // Same copy-on-set rule as AuthenticatedAttributes.
            set
            {
                if (value == null)
                {
                    _unAuthenticatedAttributes = null;
                }
                else
                {
                    _unAuthenticatedAttributes = new List<Org.BouncyCastle.Asn1.Cms.Attribute>(value);
                }
            }
        }
        public bool EncapsulateContent { get; set; }
        public TimeStampClientParameters TspParameters { get; set; }

        public CMSSignParameters()
        {
            this._authenticatedAttributes = null;
            this._unAuthenticatedAttributes = null;
            this.EncapsulateContent = CMSSignParameters.EncapsulateContentDefault;
            this.TspParameters = null;
        }
    }
}
