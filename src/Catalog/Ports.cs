namespace Catalog
{
    public interface D
    {
    }

    public interface A
    {
    }

    public interface a
    {
    }

    public interface B
    {
    }

    public interface b
    {
    }

    public interface C
    {
    }

    public interface c
    {
    }
}
