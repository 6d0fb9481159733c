// Stand-in for the host's configuration serializer (not the real host): BinaryFormatter with a
// surrogate that stores each [Versionable] object's class version beside its data, hands the target
// version in the streaming context when saving, and calls the (SerializationInfo,
// StreamingContext) constructor when loading.
using System;
using System.IO;
using System.Reflection;
using System.Runtime.Serialization;
using System.Runtime.Serialization.Formatters.Binary;

namespace Vector.CANalyzer.Serialization
{
    [AttributeUsage(AttributeTargets.Class, Inherited = false)]
    public sealed class VersionableAttribute : Attribute
    {
        public VersionableAttribute(int major, int minor, int patch)
        {
            Version = SerializationVersion.MakeVersion(major, minor, patch);
        }

        public SerializationVersion Version { get; }
    }

    [Serializable]
    public class SerializationVersion
    {
        private readonly int mMajor;
        private readonly int mMinor;
        private readonly int mPatch;

        private SerializationVersion(int major, int minor, int patch)
        {
            mMajor = major;
            mMinor = minor;
            mPatch = patch;
        }

        public static SerializationVersion MakeVersion(int major, int minor, int patch)
        {
            return new SerializationVersion(major, minor, patch);
        }

        public bool IsGreaterOrEqualTo(int major, int minor, int patch)
        {
            if (mMajor != major)
            {
                return mMajor > major;
            }
            return (mMinor != minor) ? mMinor > minor : mPatch >= patch;
        }

        public bool IsGreaterOrEqualTo(SerializationVersion version)
        {
            return IsGreaterOrEqualTo(version.mMajor, version.mMinor, version.mPatch);
        }
    }

    public static class ConfigurationSerializer
    {
        public static void Save(Stream stream, object graph, SerializationVersion targetVersion)
        {
            CreateFormatter(targetVersion).Serialize(stream, graph);
        }

        public static object Load(Stream stream)
        {
            return CreateFormatter(null).Deserialize(stream);
        }

        private static BinaryFormatter CreateFormatter(SerializationVersion targetVersion)
        {
            return new BinaryFormatter(new VersionedSurrogate(), new StreamingContext(StreamingContextStates.File, targetVersion));
        }

        private sealed class VersionedSurrogate : ISurrogateSelector, ISerializationSurrogate
        {
            public void ChainSelector(ISurrogateSelector selector)
            {
                throw new NotSupportedException();
            }

            public ISurrogateSelector GetNextSelector()
            {
                return null;
            }

            public ISerializationSurrogate GetSurrogate(Type type, StreamingContext context, out ISurrogateSelector selector)
            {
                selector = this;
                return Attribute.IsDefined(type, typeof(VersionableAttribute), false) ? this : null;
            }

            public void GetObjectData(object obj, SerializationInfo info, StreamingContext context)
            {
                ((ISerializable)obj).GetObjectData(info, context);
                VersionableAttribute versionable = (VersionableAttribute)Attribute.GetCustomAttribute(obj.GetType(), typeof(VersionableAttribute), false);
                info.AddValue("SerializationVersion", versionable.Version);
            }

            public object SetObjectData(object obj, SerializationInfo info, StreamingContext context, ISurrogateSelector selector)
            {
                ConstructorInfo constructor = obj.GetType().GetConstructor(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic,
                    null, new[] { typeof(SerializationInfo), typeof(StreamingContext) }, null);
                constructor.Invoke(obj, new object[] { info, context });
                return obj;
            }
        }
    }
}
