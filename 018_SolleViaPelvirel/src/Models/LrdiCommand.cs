/*
 * LRDI command kinds with fixed numeric values, where Unknown is zero and so the default.
 */
namespace SolleVia.Pelvirel.Models;

public enum LrdiCommand
{
   Unknown = 0,
   Start = 1,
   Stop = 2,
   Update = 3, // Call updates
   TextStart = 4,
   TextStop = 5,
   ConfStart = 6,
   ConfEnd = 7,
   ConfJoin = 8,
   ConfLeave = 9,
   TextRecv = 10,
   TextSent = 11,
   TextJoin = 12,
   TextLeave = 13,
   LocationUpdate = 14,
   CallbackNumber = 15
}
