/*
 * Holds the file-format config as Unity-serializable data: file types with extensions, lifetimes
 * and size constraints, plus endpoint groups and constraint messages. After Unity deserializes it,
 * OnAfterDeserialize caches the largest sound upload size from the file types.
 * MaxSoundUploadSizeBytes and MaxSoundUploadSizeMB therefore reflect fileTypes only as they were
 * at load.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace QuanoRen.Core.Config.FileFormat
{
	[Serializable]
	public class FileFormatConfig : ISerializationCallbackReceiver
	{
		public Header header;
		public List<EndpointGroup> endpointGroups;
		public List<FileType> fileTypes;
		public FileConstraintPresentations fileConstraintPresentations;
		
		// Sound-upload type name.
		private const string SoundUploadType = "Sounds";

		/// <summary>Largest allowed sound-file upload size, in bytes, sourced from the Sounds file types' size constraints.</summary>
		public long MaxSoundUploadSizeBytes { get; private set; }

		/// <summary>MaxSoundUploadSizeBytes expressed in whole MiB (division by 1024 * 1024).</summary>
		public long MaxSoundUploadSizeMB => (int)MaxSoundUploadSizeBytes / (1024 * 1024);

		/// <summary>
		/// Only file types whose uploadType is exactly "Sounds" and that have a sizes list count.
		/// Sizes with a non-positive sizeMaxBytes are skipped, and sizeMinBytes is ignored. The
		/// largest remaining value across all of them wins; for example, Sounds types with limits
		/// of 50 MiB and 100 MiB give 104857600. With no match, DefaultIfEmpty makes the result 0
		/// instead of Max throwing on an empty sequence.
		/// </summary>
		private long ReadMaxSoundUploadSizeBytes()
		{
			if (fileTypes.IsNullOrEmpty())
				return 0L;

			// Sounds layout:
			//   fileTypes[n].uploadType                        == "Sounds"
			//   fileTypes[n].constraints.sizes[n].sizeMaxBytes
			long max = fileTypes
				.Where(ft => ft != null && ft.uploadType == SoundUploadType && ft.constraints?.sizes != null)
				.SelectMany(ft => ft.constraints.sizes ?? Enumerable.Empty<FileType.Constraint.Size>())
				.Where(s => s != null && s.sizeMaxBytes > 0)
				.Select(s => s.sizeMaxBytes)
				.DefaultIfEmpty(0L)
				.Max();

			return max;
		}

		public void OnBeforeSerialize()
		{
		}

		public void OnAfterDeserialize()
		{
			// Runs on each deserialization. For example, a cached max of 157286400 bytes gives
			// MaxSoundUploadSizeMB 150, and any remainder below a whole MiB is dropped by the
			// integer division.
			MaxSoundUploadSizeBytes = ReadMaxSoundUploadSizeBytes();
		}

		[Serializable]
		public class Header
		{
			public Author latestAuthor;
			public string configTopic;
			public string configVersion;
			public string dateCreated;
			public string dateUpdated;
			public bool persistedToDisk;
			public string uuid;
			public string name;
			public string defaultConfigName;

			[Serializable]
			public class Author
			{
				public string email;
				public string uid;
				public string environment;
			}
		}

		[Serializable]
		public class FileType
		{
			public List<string> extensions;
			public bool enabled;
			public string name;
			public string description;
			public string uploadType;
			public string helpUrl;
			public bool originalUploadedFilesUseLifetime;
			public long originalUploadedFilesLifetime;
			public bool temporaryPipelineFilesUseLifetime;
			public long temporaryPipelineFilesLifetime;
			public Constraint constraints;
			public string endpointsGroupName;

			[Serializable]
			public class Constraint
			{
				public List<Size> sizes;
				public bool disabled;
				
				[Serializable]
				public class Size
				{
					public string type;
					public List<string> appliesToTenantTypes;
					public long sizeMinBytes;
					public long sizeMaxBytes;
				}
			}
		}

		[Serializable]
		public class EndpointGroup
		{
			public string name;
			public string associatedEndpointPathsRegex;
		}
		
		[Serializable]
		public class FileConstraintPresentations
		{
			public FileConstraint FileConstraintDisabled;
			public FileConstraint FileConstraintFormatVersion;
			public FileConstraint FileConstraintGeometry;
			public FileConstraint FileConstraintSize;
		
			[Serializable]
			public class FileConstraint
			{
				public string errorMsg;
				public string description;
			}
		}
	}
}
