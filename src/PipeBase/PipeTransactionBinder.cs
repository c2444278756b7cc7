using System;
using System.Collections.Generic;
using System.Runtime.Serialization;

namespace TELVEVIO.CCW.PipeBase
{
    /// <summary>
    /// Lets a pipe's BinaryFormatter make only the types that a transaction is made of, so that a message can't make any other object
    /// </summary>
    public class PipeTransactionBinder : SerializationBinder
    {
        public override Type BindToType(string assemblyName, string typeName)
        {
            // Type.GetType gives null for a type it cannot find, and that is refused like a type
            // outside the list.
            Type type = Type.GetType(string.Format("{0}, {1}", typeName, assemblyName));
            // Every PipeTransaction subclass passes, plus the error object and its list type.
            if (type == null || !(typeof(PipeTransaction).IsAssignableFrom(type) || type == typeof(CCWNamedPipeErrorObject) || type == typeof(List<CCWNamedPipeErrorObject>)))
                throw new SerializationException(string.Format("A pipe message may not hold {0}", typeName));
            return type;
        }
    }
}
