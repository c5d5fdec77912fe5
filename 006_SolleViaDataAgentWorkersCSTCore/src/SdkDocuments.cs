/*
 * Reaches the CAD document service through reflection on its SDK, so no compile-time reference to
 * it is needed. SubmitterId and CreateClient supply the person ID and client that AddDocument
 * needs. AddDocument's returned document ID is then passed to LinkToIncident along with the
 * incident ID. Every SDK method and constructor is found by name and parameter shape, and a
 * missing one becomes an sdk_failure. Invoke and Construct rethrow what the SDK itself threw
 * rather than the reflection wrapper.
 */
using System;
using System.Linq;
using System.Reflection;
using System.Runtime.ExceptionServices;

namespace SolleVia.DataAgent.Workers.CST.Core
{
    /// <summary>
    /// The CAD system's document service, reached through its own SDK.
    /// </summary>
    /// <remarks>
    /// A document is stored in one call and linked to an incident in another. The SDK requires
    /// a submitter, a person whose ID the document is attributed to.
    /// </remarks>
    public static class SdkDocuments
    {
        /// <summary>
        /// Looked up by full name in the assembly CreateClient is given; Assembly.GetType returns
        /// null there rather than throwing when it is absent.
        /// </summary>
        public const string DocumentClientType = "TriTech.VisiCAD.Document.Components.DocumentClient";
        public static int SubmitterId(object cadManager, string serviceAccountName)
        {
            var resolver = Property(cadManager, "PersonQueryEngine")
                ?? throw new CstSdkException("sdk_failure", "The SDK has no person query engine.");
            var method = resolver.GetType().GetMethod("GetPersonnelByName", new[] { typeof(string) })
                ?? throw new CstSdkException("sdk_failure", "The SDK cannot look up personnel by name.");
            // A null person from the lookup means the service account has no personnel record,
            // reported as rejected with the account name as its value.
            var person = Invoke(method, resolver, new object[] { serviceAccountName })
                ?? throw new CstSdkException("rejected",
                    "CAD has no personnel record for the service account, so it cannot submit documents.",
                    serviceAccountName);
            // A person with no readable ID property yields 0 instead of an error.
            return Convert.ToInt32(Property(person, "ID") ?? 0);
        }
        public static object CreateClient(System.Reflection.Assembly sdk, object cadManager)
        {
            var type = sdk.GetType(DocumentClientType)
                ?? throw new CstSdkException("sdk_failure", "The SDK has no document client.");
            // One version of the client takes the active connection, another takes no arguments;
            // the connection-taking constructor is preferred.
            var takingConnection = type.GetConstructor(new[] { cadManager.GetType() });
            if (takingConnection != null) return Construct(takingConnection, new[] { cadManager });
            var parameterless = type.GetConstructor(Type.EmptyTypes)
                ?? throw new CstSdkException("sdk_failure",
                    "The SDK's document client has no supported constructor.");
            return Construct(parameterless, Array.Empty<object>());
        }
        public static long AddDocument(object client, byte[] bytes, int submitterId, string documentType)
        {
            // Matched by shape, not by a full signature: seven parameters, strings at positions 0,
            // 1 and 5, a by-ref byte array at 2 and an enum at 3. Positions 4 and 6 are only
            // checked when ChangeType converts into their types.
            var method = client.GetType().GetMethods(BindingFlags.Public | BindingFlags.Instance)
                .FirstOrDefault(candidate => candidate.Name == "AddDocument"
                    && candidate.GetParameters() is var parameters
                    && parameters.Length == 7
                    && parameters[0].ParameterType == typeof(string)
                    && parameters[1].ParameterType == typeof(string)
                    && parameters[2].ParameterType == typeof(byte[]).MakeByRefType()
                    && parameters[3].ParameterType.IsEnum
                    && parameters[5].ParameterType == typeof(string))
                ?? throw new CstSdkException("sdk_failure",
                    "The SDK's document client has no supported AddDocument.");
            var overload = method.GetParameters();
            // Enum.Parse throws ArgumentException if the SDK's enum has no member named Interface.
            var source = Enum.Parse(overload[3].ParameterType, "Interface");
            // The order follows the matched positions: the content goes into the by-ref slot, and
            // its byte count comes last, converted to whatever numeric type the overload declares.
            var arguments = new object[]
            {
                "Image",
                "Image",
                bytes,
                source,
                Convert.ChangeType(submitterId, overload[4].ParameterType),
                documentType,
                Convert.ChangeType(bytes.Length, overload[6].ParameterType)
            };
            // A null return from the SDK is reported as document ID 0.
            return Convert.ToInt64(Invoke(method, client, arguments) ?? 0);
        }
        public static int LinkToIncident(object incidentActions, int cadIncidentId, long documentId)
        {
            // The third parameter must be a by-ref int, through which the SDK hands back the new
            // attachment's ID. The second is left free and filled by conversion.
            var method = incidentActions.GetType().GetMethods(BindingFlags.Public | BindingFlags.Instance)
                .FirstOrDefault(candidate => candidate.Name == "AddIncidentAttachment"
                    && candidate.GetParameters() is var parameters
                    && parameters.Length == 3
                    && parameters[0].ParameterType == typeof(int)
                    && parameters[2].ParameterType == typeof(int).MakeByRefType())
                ?? throw new CstSdkException("sdk_failure", "The SDK cannot attach documents to incidents.");
            var overload = method.GetParameters();
            var arguments = new object[]
            {
                cadIncidentId,
                // A document's ID arrives as a 64-bit number and the parameter may be a 32-bit one:
                // a checked conversion fails rather than silently losing the value.
                Convert.ChangeType(documentId, overload[1].ParameterType),
                0
            };
            // Reflection writes by-ref results back into the arguments array, so the attachment ID
            // is read from slot 2 after the call and not from the return value.
            Invoke(method, incidentActions, arguments);
            // If the slot does not hold an int afterwards, 0 is returned instead of an error.
            return arguments[2] is int incidentAttachmentId ? incidentAttachmentId : 0;
        }
        static object Property(object target, string name)
        {
            // A missing property yields null rather than an exception, which SubmitterId then maps
            // to its own errors.
            return target.GetType().GetProperty(name, BindingFlags.Public | BindingFlags.Instance)?.GetValue(target);
        }
        static object Invoke(MethodInfo method, object target, object[] arguments)
        {
            try
            {
                return method.Invoke(target, arguments);
            }
            catch (TargetInvocationException wrapped) when (wrapped.InnerException != null)
            {
                // Rethrows the SDK's own exception with its original stack, so callers catch and
                // report it directly. Without the filter, a wrapper with no inner exception would
                // propagate unchanged.
                ExceptionDispatchInfo.Capture(wrapped.InnerException).Throw();
                // Never reached, since Throw does not return; it only gives this path an ending.
                throw;
            }
        }

        static object Construct(ConstructorInfo constructor, object[] arguments)
        {
            try
            {
                return constructor.Invoke(arguments);
            }
            catch (TargetInvocationException wrapped) when (wrapped.InnerException != null)
            {
                // Same unwrapping as Invoke, so a failing constructor surfaces the SDK's own
                // exception.
                ExceptionDispatchInfo.Capture(wrapped.InnerException).Throw();
                throw;
            }
        }
    }
}
