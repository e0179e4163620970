/*
 * Decides whether devices match a free-text search, using case-insensitive ordinal substring tests
 * over their text fields.
 */
using System;
using System.Collections.Generic;
using SyneBex.Core.Models;

namespace SyneBex.Core
{
    public static class DeviceFilter
    {
        public const string AutoKeyword = "auto";

        /// <summary>
        /// True when the free-text filter matches any searchable column of a device.
        /// An empty filter matches everything.
        /// </summary>
        public static bool Matches(Device device, string filter)
        {
            if (device == null) throw new ArgumentNullException("device");

            if (String.IsNullOrEmpty(filter))
                return true;

            // Comment, ActualCommand, CommandStatus and Status are not searched. An Auto device is
            // tested against the word "auto", so a filter such as "ut" matches every Auto device.
            // A whitespace-only filter is not empty, so it matches only fields that contain that
            // whitespace.
            return Contains(device.Hostname, filter)
                || Contains(device.CommonName, filter)
                || Contains(device.CertNameTls, filter)
                || Contains(device.CertDateTls, filter)
                || Contains(device.CertName802, filter)
                || Contains(device.CertDate802, filter)
                || Contains(device.CommandFile, filter)
                || Contains(device.SerialNumber, filter)
                || Contains(device.Auto ? AutoKeyword : null, filter)
                || Contains(device.LastContact, filter)
                || Contains(device.DeviceType, filter);
        }

        public static IEnumerable<Device> Apply(IEnumerable<Device> devices, string filter)
        {
            // Because this is an iterator, the null check and all filtering run only when the
            // result is enumerated; a null element throws at that point.
            if (devices == null) throw new ArgumentNullException("devices");

            foreach (var device in devices)
            {
                if (Matches(device, filter))
                    yield return device;
            }
        }

        static bool Contains(string haystack, string needle)
        {
            // Null and empty fields never match.
            return !String.IsNullOrEmpty(haystack)
                && haystack.IndexOf(needle, StringComparison.OrdinalIgnoreCase) >= 0;
        }
    }
}
