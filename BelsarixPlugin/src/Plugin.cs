/*
 * Defines camera controls, a render layer with the streamed messages it sends, and a resource
 * cache Bond. Most serialisable types here write their base data first and then their own fields,
 * so readers must follow the same order. RenderLayer turns camera changes and visibility into
 * MCameraChange and MShowCamera messages sent through Send. MDescriptionChanged packs a
 * description and its metadata into one escaped string and rebuilds the plain description when
 * read.
 */
using System;
using System.IO;
using System.ComponentModel;
using System.Linq;
using System.Text;
using Vice.Core;
using Vice.Core.Common;
using Vice.Core.Maths;

namespace Belsarix.Plugin
{
    /// <summary>
    /// XInput camera control that also writes the universe layer it was created for.
    /// </summary>
    public class CameraControl_Physics: CameraControl_XInput
	{
        #region Construction
        public CameraControl_Physics() { }

        public CameraControl_Physics(int universelayer)
        {
            m_UniverseLayerID=universelayer;
        }
        #endregion

        #region Serialisation
        public override bool Stream(BinaryWriter writer)
        {
            // A failed base write returns false here, and the layer ID is not written.
            if (!base.Stream(writer))
                return false;

            writer.Write(m_UniverseLayerID);
            return true;
        }
        #endregion

        #region Implementation
        int m_UniverseLayerID;
        #endregion
    }

    public class CameraControl_XInput: Bond
	{
        #region Construction
        public CameraControl_XInput()
        {
        }
        #endregion
    }

    public class MDescriptionChanged: StreamedMessage
    {
        #region Construction

        public MDescriptionChanged()
        {
        }

        /// <summary>
        /// Only DescriptionEx is streamed; the plain Description kept here is rebuilt on the
        /// reading side.
        /// </summary>
        public MDescriptionChanged(string desc, OperatorMetadata metadata=null, DataValue defaultvalue=null)
        {
            Description=desc;
            DescriptionEx=ExpandMetadata(Description, metadata, defaultvalue);
        }
        #endregion

        #region Serialisation
        protected override bool Stream(BinaryReader reader)
        {
            if (!base.Stream(reader))
                return false;

            // Description is not on the wire; it is recovered by cutting DescriptionEx at its
            // metadata and removing the escapes.
            DescriptionEx=reader.ReadString();

            Description=ExtractDescription(DescriptionEx);
            return true;
        }

        protected override bool Stream(BinaryWriter writer)
        {
            if (!base.Stream(writer))
                return false;

            writer.Write(DescriptionEx);
            return true;
        }
        #endregion

        #region Implementation
        public string Description { get; private set; }
        public string DescriptionEx { get; private set; }

        /// <summary>
        /// Builds desc|Name=value|..., escaping every '|' inside the text or the values as \| so
        /// the separators stay unambiguous. For example, desc a|b with a default whose text is 5
        /// and no metadata gives a\|b|Default=5. A null desc becomes empty, and a default equal to
        /// its type's default is left out.
        /// </summary>
        static string ExpandMetadata(string desc, OperatorMetadata metadata, DataValue defaultvalue)
        {
            if (desc==null)
                desc="";

            desc=desc.Replace("|", "\\|"); // escape any embedded '|' character

            var desc_builder=new StringBuilder(desc);

            if (defaultvalue!=null && !defaultvalue.IsTypeDefault)
                AppendMetaValue(desc_builder, "Default", defaultvalue);
            if (metadata!=null)
            {
                foreach (var key_point in metadata.Keys)
                {
                    var k=metadata[key_point];
                    AppendMetaValue(desc_builder, key_point, k);
                }
            }
            return desc_builder.ToString();
        }

        static void AppendMetaValue(StringBuilder s, string name, DataValue value)
        {
            var descvalue=value.ToString();

            descvalue=descvalue.Replace("|", "\\|"); // escape any embedded '|' character

            s.Append('|');
            s.Append(name);
            s.Append('=');
            s.Append(descvalue);
        }

        /// <summary>
        /// Keeps the text before the separator found by IndexOfNonEscaped, or the whole string when
        /// that returns -1. It then turns \| back into |, undoing ExpandMetadata's escaping.
        /// </summary>
        static string ExtractDescription(string desc_ex)
        {
            var meta_index=desc_ex.IndexOfNonEscaped('|');
            if (meta_index!=-1)
                desc_ex=desc_ex.Substring(0, meta_index);
            return desc_ex.Replace("\\|", "|");
        }
        #endregion
    }

    public class MNotifyPopulationBegin: StreamedMessage
    {
        #region Serialisation
        protected override bool Stream(BinaryReader reader)
        {
            if (!base.Stream(reader))
                return false;

            // Count follows the base message data.
            Count=reader.ReadInt32();
            return true;
        }
        #endregion

        #region Construction
        public MNotifyPopulationBegin()
        {
        }
        #endregion

        #region Implementation
        public int Count { get; private set; }
        #endregion
    }

    public class MNotifyPopulationEnd: StreamedMessage
    {
        #region Construction
        public MNotifyPopulationEnd()
        {
        }
        #endregion

        #region Implementation
        public int Count { get; private set; }
        #endregion
    }

    public class MCameraChange: StreamedMessage
    {
        #region Construction

        public MCameraChange()
        {
        }

        public MCameraChange(Camera logical_camera, Camera physical_camera=null)
        {
            // A missing camera is sent as ID 0.
            LogicalCameraID=logical_camera==null ? 0 : logical_camera.ID;
            PhysicalCameraID=physical_camera==null ? 0 : physical_camera.ID;
        }
        #endregion

        #region Serialisation
        protected override bool Stream(BinaryWriter writer)
        {
            base.Stream(writer);
            // The logical camera ID is written before the physical one, after the base data.
            writer.Write(LogicalCameraID);
            writer.Write(PhysicalCameraID);
            return true;
        }
        #endregion

        #region Implementation
        int LogicalCameraID;
        int PhysicalCameraID;
        #endregion
    }

    public class MShowCamera: StreamedMessage
    {
        #region Construction
        public MShowCamera()
        {
        }

        public MShowCamera(Camera camera, System.Drawing.Color colour)
        {
            CameraID=camera.ID;
            Colour=colour;
        }
        #endregion

        #region Serialisation
        protected override bool Stream(BinaryWriter writer)
        {
            base.Stream(writer);
            writer.Write(CameraID);
            // The colour is sent as one ARGB int with alpha included; ShowCamera uses that alpha
            // for visibility.
            writer.Write(Colour.ToArgb());
            return true;
        }
        #endregion

        #region Implementation
        int CameraID;
        System.Drawing.Color Colour;
        #endregion
    }

    public class RenderLayer: Layer
    {
        #region Construction
        public RenderLayer()
        {
        }

        public RenderLayer(Camera camera)
        {
            // Stream writes the ID captured here.
            m_CameraID=camera.ID;
            Camera=camera;
        }
        #endregion

        #region Serialisation
        public override bool Stream(BinaryWriter writer)
        {
            writer.Write(m_CameraID);
            return true;
        }
        #endregion

        #region Methods
        public void ChangeCamera(Camera logical_camera, Camera physical_camera)
        {
            // The change message goes out before the local Camera property is updated.
            Send(new MCameraChange(logical_camera, physical_camera));
            Camera=logical_camera;
        }
        public void ShowCamera(Camera camera, bool show)
        {
            // Show and hide differ only in alpha: 255 makes LightBlue opaque and 0 makes it fully
            // transparent.
            var col=System.Drawing.Color.FromArgb(show?255:0, System.Drawing.Color.LightBlue);
            Send(new MShowCamera(camera, col));
        }
        public void ShowCamera(Camera camera, bool show, System.Drawing.Color colour)
        {
            // Works like the two-argument form but with the caller's colour, whose own alpha is
            // replaced by 255 or 0.
            var col=System.Drawing.Color.FromArgb(show ? 255 : 0, colour);
            Send(new MShowCamera(camera, col));
        }
        #endregion

        #region Implementation
        int m_CameraID;
        #endregion

        #region ID Cache
        public Camera Camera { get; private set; }
        #endregion
    }

    public class ResourceCache: Bond
    {
        #region Construction
        public ResourceCache()
        {
        }

        public ResourceCache(string project_directory) : this()
        {
        }
        #endregion

        #region Serialisation
        /// <summary>
        /// Adds nothing to the base data.
        /// </summary>
        public override bool Stream(BinaryWriter writer)
        {
            if (!base.Stream(writer))
                return false;
            return true;
        }
        #endregion
    }
}
