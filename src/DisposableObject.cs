using System;

namespace DraveBex.iCloudProcess
{
	/// <summary>
	/// 实现IDisposable的基础类
	/// </summary>
	internal class DisposableObject: IDisposable
	{
		/// <summary>
		/// 得到是否成功disposed的标志
		/// </summary>
		protected bool Disposed
		{
			get
			{
				return this.disposed;
			}
		}

		/// <summary>
		/// 当object是being destroyed时调用的
		/// </summary>
		~DisposableObject()
		{
			// The finalizer path only runs Dispose(false) if Dispose() was never called, because
			// Dispose() suppresses finalization; the flag is set afterwards either way.
			if (!disposed)
				Dispose(false);
			this.disposed = true;
		}

		/// <summary>
		/// 释放被这个使用的非托管资源类
		/// </summary>
		public void Dispose()
		{
			// Dispose(true) must run before SuppressFinalize so a throw from a subclass leaves the
			// finalizer as a fallback; a second call does not run it again.
			if (!disposed)
				Dispose(true);
			this.disposed = true;
			GC.SuppressFinalize(this);
		}

		/// <summary>
		/// 释放被这个使用的非托管资源类
		/// when 'disposing'为　<c>ｔｒｕｅ</c>,方法被直接调用，或者非托管资源通过'Dispose()'进行释放和其他被引用objects
		///
		/// when 'disposing'为　<c>ｆａｌｓｅ</c>,方法通过 runtime 从以内的终结器中调用和 只有非托管资源能够被释放
		/// </summary>
		/// <param name="disposing">
		/// 如果<c>ｔｒｕｅ</c>方法就是调用，但是<c>ｆａｌｓｅ</c>方法事从inside内部finallize中调用
		/// </param>
		internal virtual void Dispose(bool disposing)
		{
		}

		//标识当这个类调用dispose的时候
		private bool disposed = false;
	}
}
