/*
 * Provides element and factory types for ExportQueue. Each element is keyed by an ID: QueueEntity
 * uses the entity ID, and MyQueueElement uses the RT_DBID of a JobControl. The element name is
 * that ID as a decimal string, which matches how ExportQueue.Init parses repository names back
 * into IDs. The ID-only constructors create elements without an instance, whose instance is filled
 * in later from the repository.
 */
using Com.JalreNix.Util.Entities.Framework;
using Com.JalreNix.Util.Logging;
using Com.JalreNix.Util.Util;

namespace Com.JalreNix.Base.Services
{
	public class QueueEntity<T> : QueueElement<T> where T : BaseEntity
	{
		public QueueEntity(T instance) : base(instance) { }
		public QueueEntity(long id) : base(id, false) { }

		protected override long _GetID()
		{
			return Instance.ID;
		}
	}

	public class MyQueueElement : QueueElement<ModelData.JobControl>
	{
		public MyQueueElement(ModelData.JobControl instance) : base(instance) { }
		public MyQueueElement(long id) : base(id, false) { }

		protected override long _GetID()
		{
			return GetInstanceID(Instance);
		}

		public static long GetInstanceID(ModelData.JobControl instance)
		{
			return instance.RT_DBID;
		}
		public static string GetInstanceName(ModelData.JobControl instance)
		{
			return GetInstanceID(instance).ToString();
		}

	}
	public class MyQueueElementFactory : QueueElementFactory<ModelData.JobControl>
	{
		public QueueElement<ModelData.JobControl> Create(ModelData.JobControl instance)
		{
			return new MyQueueElement(instance);
		}

		public QueueElement<ModelData.JobControl> Create(long id)
		{
			return new MyQueueElement(id);
		}

		public long GetInstanceID(ModelData.JobControl instance)
		{
			return MyQueueElement.GetInstanceID(instance);
		}

		public string GetInstanceName(ModelData.JobControl instance)
		{
			return MyQueueElement.GetInstanceName(instance);
		}
		/// <summary>
		/// This text appears in the lost-element and error events.
		/// </summary>
		public string GetInstanceInfo(ModelData.JobControl instance)
		{
			return string.Format("'{0}' {1}", instance.DisplayName, instance.StartUTC);
		}
	}
}
