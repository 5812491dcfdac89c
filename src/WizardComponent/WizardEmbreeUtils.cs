namespace WizardComponent
{
}
