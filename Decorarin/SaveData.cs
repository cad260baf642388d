/*
 * Holds a decorated-text project's settings and tracks whether it has unsaved changes. ProjectBase
 * keeps simple values in a name-keyed map and raises ObjectChanged when one is set to a new value.
 * Project wraps each such value in a property and turns every change, its own or one raised by its
 * text, shadow and glow parameter objects or by scripts in its list, into a dirty flag whose
 * DirtyChanged event fires only when the flag flips. After loading saved data, AfterDeserialize
 * has to run so changes in the loaded objects reach the flag.
 */
using System;
using System.Collections.Generic;
using System.Xml.Serialization;
using MileZo;


namespace Decorarin
{
	public class ProjectBase
	{
		/// <summary>
		/// Backs every GetValue/SetValue property; a name never set reads as default(T).
		/// </summary>
		Dictionary<string, object> _object_map = new Dictionary<string, object>();

		[field: NonSerialized]
		public event System.ComponentModel.PropertyChangedEventHandler ObjectChanged;

		protected void SetValue(string name,object new_val)
		{
			object old_val = null;
			// A change is raised when the name is new or object.Equals finds the value different,
			// so setting the same value again raises nothing, while the first set of any name
			// raises even for a default such as false.
			if((!_object_map.TryGetValue(name,out old_val)) || (!object.Equals(old_val, new_val)))
			{
				_object_map[name] = new_val;
				var e = new System.ComponentModel.PropertyChangedEventArgs(name);
				if (ObjectChanged != null)
				{
					// The public event fires before the virtual hook, so outside subscribers see
					// the change before a subclass reacts.
					ObjectChanged(this, e);
				}
				OnObjectChanged(e);

			}
		}
		protected T GetValue<T>(string name)
		{
			object ret;
			if(_object_map.TryGetValue(name,out ret))
			{
				// The stored object is cast straight to T, so a value must be read back as the
				// type it was stored as; an int read back as double throws InvalidCastException.
				return (T)ret;
			}
			return default(T);
		}

		protected virtual void OnObjectChanged(System.ComponentModel.PropertyChangedEventArgs e)
		{
			
		}

	}

	/// <summary>
	/// デコテキスト制作用の保存ファイル
	/// </summary>
	public class Project : ProjectBase
	{

		//Properties
		public int SaveDataVersion { get { return GetValue<int>("SaveDataVersion"); } set { SetValue("SaveDataVersion", value); } }

		public string PreviewText { get { return GetValue<string>("PreviewText"); }set { SetValue("PreviewText", value); } }
		/// <summary>
		/// These three and Scripts are plain auto-properties outside the map; their changes reach
		/// the dirty flag only through the handlers attached in the constructor and
		/// AfterDeserialize.
		/// </summary>
		public TextParam TextParam { get; set; }
		public ShadowParam ShadowParam { get; set; }
		public BlurParam BlurParam { get; set; }
		public string BackgroundColor { get { return GetValue<string>("BackgroundColor"); } set { SetValue("BackgroundColor", value);} }
		public double CharSpace { get { return GetValue<double>("CharSpace"); } set { SetValue("CharSpace", value);} }
		public double StringSpace { get { return GetValue<double>("StringSpace"); } set { SetValue("StringSpace", value);} }

		public bool NoShadow { get { return GetValue<bool>("NoShadow"); } set { SetValue("NoShadow", value); } }
		public bool NoBlur { get { return GetValue<bool>("NoBlur"); } set { SetValue("NoBlur", value); } }

		
		public bool OutputAsPng { get { return GetValue<bool>("OutputAsPng"); } set { SetValue("OutputAsPng", value); } }
		public bool OutputAsJpg { get { return GetValue<bool>("OutputAsJpg"); } set { SetValue("OutputAsJpg", value); } }
		public bool OutputAsBmp { get { return GetValue<bool>("OutputAsBmp"); } set { SetValue("OutputAsBmp", value); } }
		public string OutputName { get { return GetValue<string>("OutputName"); } set { SetValue("OutputName", value); } }

	    public bool IsCheckOutputOverride { get { return GetValue<bool>("IsCheckOutputOverride"); } set { SetValue("IsCheckOutputOverride", value); } }
		public bool IsCheckScriptOverride { get { return GetValue<bool>("IsCheckScriptOverride"); } set { SetValue("IsCheckScriptOverride", value); } }
		public bool IsCheckPreviewOverride { get { return GetValue<bool>("IsCheckPreviewOverride"); } set { SetValue("IsCheckPreviewOverride", value); } }

		public System.Collections.ObjectModel.ObservableCollection<ScriptData> Scripts { get; set; }

		//Saveだけの値
		public string OutputPath { get { return GetValue<string>("OutputPath"); } set { SetValue("OutputPath", value); } }
		public string ScriptPath { get { return GetValue<string>("ScriptPath"); } set { SetValue("ScriptPath", value); } }
		public bool IsAutoPreview { get { return GetValue<bool>("IsAutoPreview"); } set { SetValue("IsAutoPreview", value); } }
		public string OutputPreviewPath { get { return GetValue<string>("OutputPreviewPath"); } set { SetValue("OutputPreviewPath", value); } }

		public string OutputChars {get{return GetValue<string>("OutputChars");}set{SetValue("OutputChars", value);}}
		//Properties(ここまで)

		[field: NonSerialized]
		public event EventHandler DirtyChanged;
		/// <summary>
		/// Not saved, and setting it directly raises nothing; SetDirty and UnsetDirty raise
		/// DirtyChanged only on a real transition.
		/// </summary>
		[XmlIgnore]
		public bool IsDirty { get; set; }
		private void SetDirty()
		{
			if(!IsDirty)
			{
				IsDirty = true;
				if(DirtyChanged!=null)
				{
					DirtyChanged(this, EventArgs.Empty);
				}
			}
		}
		public void UnsetDirty()
		{
			if (IsDirty)
			{
				IsDirty = false;
				if (DirtyChanged != null)
				{
					DirtyChanged(this, EventArgs.Empty);
				}
			}
		}

		/// <summary>
		/// Each default below goes through SetValue, which calls OnObjectChanged and so SetDirty,
		/// so a new Project leaves the constructor already dirty; nothing can have subscribed to
		/// DirtyChanged yet, so no event is seen.
		/// </summary>
		public Project()
		{
			PreviewText = "Decorarin";
			SaveDataVersion = 1;
			TextParam = new TextParam();
			ShadowParam = new ShadowParam();
			BlurParam = new BlurParam();
			BackgroundColor = "#00FFFFFF";
			OutputAsPng = true;
			OutputName = "%n_%c";
			IsCheckOutputOverride = true;
			IsCheckScriptOverride = true;
			IsCheckPreviewOverride = true;
			Scripts = new System.Collections.ObjectModel.ObservableCollection<ScriptData>();
			IsAutoPreview = true;
		    // Shadow and glow start switched off, so the generator draws only the edged glyph
		    // until they are enabled.
		    NoShadow = true;
		    NoBlur = true;

			OutputChars = "abcdefghijklmnopqrstuvwxyz\nABCDEFGHIJKLMNOPQRSTUVWXYZ";

			// Subscribes to the objects created just above; objects assigned in their place later,
			// as when loading, are not covered until AfterDeserialize runs.
			TextParam.ObjectChanged += object_ObjectChanged;
			ShadowParam.ObjectChanged += object_ObjectChanged;
			BlurParam.ObjectChanged += object_ObjectChanged;
			Scripts.CollectionChanged += Scripts_CollectionChanged;
			
		}
		/// <summary>
		/// If the parameter objects are still the ones the constructor subscribed to, they end up
		/// with two handlers; that only calls SetDirty twice, which does nothing more once the flag
		/// is set.
		/// </summary>
		public void AfterDeserialize()
		{
			// Scripts already in the list are subscribed here; items added later get a handler
			// from Scripts_CollectionChanged.
			TextParam.ObjectChanged += object_ObjectChanged;
			ShadowParam.ObjectChanged += object_ObjectChanged;
			BlurParam.ObjectChanged += object_ObjectChanged;
			Scripts.CollectionChanged += Scripts_CollectionChanged;
			foreach(ScriptData d in Scripts)
			{
				d.ObjectChanged += object_ObjectChanged;
			}
		}

		/// <summary>
		/// Adding, removing or replacing scripts marks the project dirty, then moves the change
		/// handler from removed items to added ones so edits inside a script are tracked while it
		/// is in the list.
		/// </summary>
		private void Scripts_CollectionChanged(object sender, System.Collections.Specialized.NotifyCollectionChangedEventArgs e)
		{
			SetDirty();
			if(e.NewItems!=null)
			{
				foreach(ScriptData d in e.NewItems)
				{
					d.ObjectChanged += object_ObjectChanged;
				}
			}
			if(e.OldItems!=null)
			{
				foreach(ScriptData d in e.OldItems)
				{
					d.ObjectChanged -= object_ObjectChanged;
				}
			}
		}

		void object_ObjectChanged(object sender, System.ComponentModel.PropertyChangedEventArgs e)
		{
			SetDirty();
		}
		/// <summary>
		/// Covers Project's own map-backed properties; changes inside the sub-objects arrive
		/// through object_ObjectChanged instead.
		/// </summary>
		protected override void OnObjectChanged(System.ComponentModel.PropertyChangedEventArgs e)
		{
			base.OnObjectChanged(e);
			SetDirty();
		}

		
		/// <summary>
		/// CharSpace is a multiple of the font size, so 0.1 at size 48 gives 4.8 pixels.
		/// </summary>
		public double GetCharSpacePixel()
		{
			return CharSpace * TextParam.Size;
		}
		/// <summary>
		/// StringSpace is scaled by the font size in the same way.
		/// </summary>
		public double GetStringSpacePixel()
		{
			return StringSpace * TextParam.Size;
		}
	}
}
