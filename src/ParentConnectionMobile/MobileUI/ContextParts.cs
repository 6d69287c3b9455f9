namespace ParentConnectionMobile.MobileUI
{
    // Parts of a context that page markup has no use for yet: data bindings, styles, application
    // properties and the page's form. Each context makes its own on first use.

    public class Bindings
    {
    }

    public class Styles
    {
    }

    public class ApplicationProperties
    {
    }

    public class Form
    {
    }
}
