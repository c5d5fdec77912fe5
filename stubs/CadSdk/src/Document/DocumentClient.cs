// Part of the CAD SDK stand-in (see CADManager.cs): the document repository client.
using System;

namespace TriTech.VisiCAD.Document.Components
{
    /// <summary>Where a document came from.</summary>
    public enum DocumentSource
    {
        User,
        Interface
    }

    public sealed class DocumentClient
    {
        private readonly CADManager _manager;

        public DocumentClient(CADManager manager)
        {
            _manager = manager;
        }

        /// <summary>Stores the document and returns its ID.</summary>
        public long AddDocument(string name, string category, ref byte[] content, DocumentSource source, int submitterId, string documentType, int length)
        {
            if (!_manager.IsLoggedIn) throw new InvalidOperationException("Not logged in.");
            if (content == null || content.Length != length) throw new ArgumentException("The content length does not match.");
            var store = CADManager.Store;
            lock (store)
            {
                var id = store.Documents.Count + 1L;
                store.Documents.Add(id, (byte[])content.Clone());
                return id;
            }
        }
    }
}
