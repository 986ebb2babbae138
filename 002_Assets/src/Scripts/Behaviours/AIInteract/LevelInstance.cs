/*
 * Provides the ground and ceiling levels as hoverable scene items and loads the data they come
 * from. LimitZ reads the two heights from a JSON file, and after deserialization builds a flat
 * 2000 by 2000 bounds at each height. LevelInstance.BuildAll turns those heights into one item per
 * level. LineData loads a JSON list of colored segments, converts the raw arrays to Color and
 * Vector3 after deserialization, and keeps the latest successful load in the static All.
 */
using System.Collections.Generic;
using Newtonsoft.Json;
using System.Runtime.Serialization;
using UnityEngine;
using DordaTra.SimpleDrawer;

namespace DordaTra.AIInteract
{
    public class LevelInstance : HoverableInstance
    {
        private string m_name;
        public float Height { get; private set; }

        public LevelInstance( float height, Bounds bounds, string name ) : base( ECategory.Level )
        {
            Height = height;
            m_name = name;
            Bounds = bounds;
        }

        public override string GetName()
        {
            return m_name;
        }
        /// <summary>
        /// Hover is off in multi-view mode, while any target is being drawn, and while the measure
        /// command is active; otherwise the base rule decides.
        /// </summary>
        public override bool CanHover()
        {
            if( CameraManager.isMultiViews || UIModelingTools.isDrawingAnyTarget || UIManager.ToolBar.MeasureCommand.Activated )
            {
                return false;
            }
            return base.CanHover();
        }

        /// <summary>
        /// heightInfo must not be null. Returns two items, ground first and then ceiling, named
        /// with the Label_Ground and Label_Ceiling translations.
        /// </summary>
        public static List<LevelInstance> BuildAll( LimitZ heightInfo )
        {
            var _list = new List<LevelInstance>();
            _list.Add( new LevelInstance( heightInfo.Ground, heightInfo.GroundBounds, I2.Loc.LocalizationManager.GetTranslation("Label_Ground") ) );
            _list.Add( new LevelInstance( heightInfo.Ceiling, heightInfo.CeilingBounds, I2.Loc.LocalizationManager.GetTranslation("Label_Ceiling") ) );
            return _list;
        }

        /// <summary>
        /// Outside perspective view the normal is up. Example: a ceiling at Height 3 seen from a
        /// perspective camera at y = 1.6 gets Vector3.down.
        /// </summary>
        public override Vector3 GetHoverNormal( Vector3 hitPos )
        {
            // 透视视角下相机低于该层高度时法线朝下
            if ( CameraManager.isMainCameraPerspectiveView && CameraManager.PerspectiveMainCamera.transform.position.y < Height )
            {
                return Vector3.down;
            }
            return Vector3.up;
        }
    }

    [System.Serializable]
    public class LimitZ
    {
        [JsonProperty( "z_ground" )]
        public float Ground;
        [JsonProperty( "z_ceiling" )]
        public float Ceiling;
        [JsonIgnore]
        public Bounds GroundBounds;
        [JsonIgnore]
        public Bounds CeilingBounds;
        /// <summary>
        /// Example: Ground 0 and Ceiling 2.8 give 2.8.
        /// </summary>
        [JsonIgnore]
        public float Height => Ceiling - Ground;

        /// <summary>
        /// Runs after Newtonsoft fills Ground and Ceiling. Each bounds starts as a zero-size box at
        /// (0, height, 0) and grows by 1000 along each horizontal axis, ending with extents (1000,
        /// 0, 1000): a plane with no thickness.
        /// </summary>
        [OnDeserialized]
        internal void OnDeserializedMethod( StreamingContext context )
        {
            Vector3 point = new Vector3( 0, Ground, 0 );
            GroundBounds = new Bounds( point, Vector3.zero );
            GroundBounds.Encapsulate( point + Vector3.back * 1000 );
            GroundBounds.Encapsulate( point + Vector3.forward * 1000 );
            GroundBounds.Encapsulate( point + Vector3.left * 1000 );
            GroundBounds.Encapsulate( point + Vector3.right * 1000 );

            point = new Vector3( 0, Ceiling, 0 );
            CeilingBounds = new Bounds( new Vector3( 0, Ceiling, 0 ), Vector3.zero );
            CeilingBounds.Encapsulate( point + Vector3.back * 1000 );
            CeilingBounds.Encapsulate( point + Vector3.forward * 1000 );
            CeilingBounds.Encapsulate( point + Vector3.left * 1000 );
            CeilingBounds.Encapsulate( point + Vector3.right * 1000 );
        }

        /// <summary>
        /// Returns null when the file is missing or empty, or when the text parses to null.
        /// Malformed JSON makes JsonConvert throw instead.
        /// </summary>
        public static LimitZ Read( string limitZPath )
        {
            if( !System.IO.File.Exists( limitZPath ) )
            {
                return null;
            }
            string json = System.IO.File.ReadAllText( limitZPath );
            if( string.IsNullOrEmpty( json ) ) { return null; }
            LimitZ z = JsonConvert.DeserializeObject<LimitZ>( json );
            if( z == null ) { return null; }
            return z;
        }
        /// <summary>
        /// Hits count only within 20 units along the ray, and never in multi-view mode. center is
        /// placed at the hit distance along the ray direction, starting from the main camera
        /// position.
        /// </summary>
        public bool IsMouseHoverGround( out Vector3 center )
        {
            center = Vector3.zero;
            if( CameraManager.isMultiViews )
            {
                return false;
            }
            Ray ray = CameraManager.ScreenPointToRay( Input.mousePosition );
            if ( GroundBounds.IntersectRay( ray, out float distance ) && distance < 20 )
            {
                center = CameraManager.MainCameraPosition + ray.direction.normalized * distance;
                return true;
            }
            return false;
        }
        /// <summary>
        /// Same test as IsMouseHoverGround, against the ceiling plane.
        /// </summary>
        public bool IsMouseHoverCeiling( out Vector3 center )
        {
            center = Vector3.zero;
            if( CameraManager.isMultiViews )
            {
                return false;
            }
            Ray ray = CameraManager.ScreenPointToRay( Input.mousePosition );
            if ( CeilingBounds.IntersectRay( ray, out float distance ) && distance < 20 )
            {
                center = CameraManager.MainCameraPosition + ray.direction.normalized * distance;
                return true;
            }
            return false;
        }
    }


    [System.Serializable]
    public class LineData
    {
        /// <summary>
        /// Raw JSON arrays. They are private, and JsonProperty is what lets Newtonsoft read and
        /// write them.
        /// </summary>
        [JsonProperty]
        byte[] color;
        [JsonProperty]
        float[] line_from;
        [JsonProperty]
        float[] line_to;

        [JsonIgnore]
        public Color Color { get; private set; }
        [JsonIgnore]
        public Vector3 Start { get; set; }
        [JsonIgnore]
        public Vector3 End { get; set; }
        /// <summary>
        /// Holds the lines of the last ReadAll that parsed at least one line.
        /// </summary>
        public static List<LineData> All { get; private set; }

        public bool IsValid()
        {
            return !IsInvalid();
        }
        /// <summary>
        /// Each array must be present with exactly three entries. OnDeserializedMethod converts
        /// arrays with three or more entries, so a four-entry array still sets Start or End but
        /// counts as invalid.
        /// </summary>
        public bool IsInvalid()
        {
            return color == null || line_from == null || line_to == null ||
                color.Length != 3 || line_from.Length != 3 || line_to.Length != 3;
        }
        /// <summary>
        /// Gives the copy its own arrays. A null or empty array stays null in the copy. Start, End
        /// and Color are copied as they are.
        /// </summary>
        public LineData Copy()
        {
            LineData copy = new LineData();
            if( color != null && color.Length > 0 )
            {
                copy.color = new byte[color.Length];
                color.CopyTo( copy.color, 0 );
            }
            if( line_from != null && line_from.Length > 0 )
            {
                copy.line_from = new float[line_from.Length];
                line_from.CopyTo( copy.line_from, 0 );
            }
            if( line_to != null && line_to.Length > 0 )
            {
                copy.line_to = new float[line_to.Length];
                line_to.CopyTo( copy.line_to, 0 );
            }
            copy.Start = Start;
            copy.End = End;
            copy.Color = Color;
            return copy;
        }
        public float Length => Vector3.Distance( Start, End );

        /// <summary>
        /// A missing or empty file returns null and leaves All unchanged. Otherwise All is cleared
        /// first, so a parse that yields no lines leaves All null. A successful parse stores a
        /// separate list holding the same LineData objects.
        /// </summary>
        public static List<LineData> ReadAll( string listPath )
        {
            if( !System.IO.File.Exists( listPath ) )
            {
                return null;
            }
            string json = System.IO.File.ReadAllText( listPath );
            if( string.IsNullOrEmpty( json ) ) 
            {
                return null;
            }
            All = null;
            List<LineData> lines = JsonConvert.DeserializeObject<List<LineData>>( json );
            if( lines == null || lines.Count == 0 ) { return null; }
            All = new List<LineData>();
            All.AddRange( lines );
            return lines;
        }
        public float GetLength()
        {
            return ( End - Start ).magnitude;
        }
        [OnDeserialized]
        internal void OnDeserializedMethod( StreamingContext context )
        {
            if( color != null && color.Length >= 3 )
            {
                Color = new Color( color[0] / 255.0f, color[1] / 255.0f, color[2] / 255.0f );
            }
            if( line_from != null && line_from.Length >= 3 )
            {
                Start = new Vector3( line_from[0], line_from[1], line_from[2] );
            }
            if( line_to != null && line_to.Length >= 3 )
            {
                End = new Vector3( line_to[0], line_to[1], line_to[2] );
            }
        }
    }
}
