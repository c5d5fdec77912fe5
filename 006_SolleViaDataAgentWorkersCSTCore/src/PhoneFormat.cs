namespace SolleVia.DataAgent.Workers.CST.Core {
    // US-only reformat of E.164 digits to the shape XXX-XXX-XXXX.
    // Validates strictly; returns null for anything outside +1 + 10 digits.
    public static class PhoneFormat {
        /// <summary>
        /// Example: "+15551234567" becomes "555-123-4567"; null, wrong length, a missing "+1" or
        /// any non-digit after it gives null.
        /// </summary>
        public static string TryFormatUsE164(string phoneNumber) {
            if (phoneNumber == null || phoneNumber.Length != 12 || !phoneNumber.StartsWith("+1")) {
                return null;
            }
            for (int index = 2; index < phoneNumber.Length; index++) {
                if (phoneNumber[index] < '0' || phoneNumber[index] > '9') {
                    return null;
                }
            }
            return phoneNumber.Substring(2, 3) + "-" + phoneNumber.Substring(5, 3) + "-" + phoneNumber.Substring(8, 4);
        }
    }
}
