# The Blender add-on that the Stream Deck plugin talks to (placeholder for the demo).
bl_info = {"name": "RalneVik Stream Deck Blender", "blender": (4, 2, 0), "category": "System"}


def register():
    pass


def unregister():
    pass
