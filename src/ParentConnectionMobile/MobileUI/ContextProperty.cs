/*
 * Holds one recorded setting: the element that set it, plus its name and value. It is read-only
 * after construction, so ContextProperties can replay it later.
 */
using System;

namespace ParentConnectionMobile.MobileUI {
	public class ContextProperty {
		private Element p_element;
		public Element Element {
			get { return p_element; }
		}

		private String p_name;
		public String Name {
			get { return p_name; }
		}

		private String p_value;
		public String Value {
			get { return p_value; }
		}

		public ContextProperty (Element element, String name, String value) {
			p_element = element;
			p_name = name;
			p_value = value;
		}
	}
}
