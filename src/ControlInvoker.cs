using System;
using System.Collections;
using System.Windows.Forms;

using log4net;

namespace Valsaza
{
	public class ControlInvoker
	{
		private static readonly ILog	_logger = LogManager.GetLogger(typeof(ControlInvoker));

		private Control					_control;
		private Queue					_argumentInvokeList = new Queue();

		private class MethodCall
		{
			public MethodCallInvoker _invoker;
			public object[] _arguments;
			
			public MethodCall(MethodCallInvoker invoker, object[] arguments)
			{
				_invoker = invoker;
				_arguments = arguments;
			}
		}
		
		public ControlInvoker(Control control)
		{
			_control = control;
		}
		public void Invoke(MethodCallInvoker invoker, params object[] arguments)
		{
			lock (this) {
				_argumentInvokeList.Enqueue(new MethodCall(invoker, arguments));
				try {
					_control.Invoke(new EventHandler(ControlInvoke));
				}
				catch (InvalidOperationException e) {
					_logger.Debug(new ExceptionInfo(e));
					// Ignore this error, and drop the call that did not run
					_argumentInvokeList.Clear();
				}
			}
		}
		private void ControlInvoke(object sender, EventArgs e)
		{
			// BeginInvoke doesn't guarantee the order in which the deleagtes will be invoked,
			// so we'll queue up a list of delegates and their parameters and dequeue the data
			// when this method is called by the control

			MethodCall methodCall = (MethodCall)_argumentInvokeList.Dequeue();
			methodCall._invoker(methodCall._arguments);
		}
	}
}
