namespace SydeFen
{
    partial class FormMain
    {
    }
}
